"""Stand-in for the cloud connector (not this project's code).

Keeps data/cloud-status.json {"message": ...} current from data/cloud.json and ends once that file
is gone.
"""
import json
import os
import time

from workbench.server import DATA


def main():
    config = os.path.join(DATA, "cloud.json")
    status = os.path.join(DATA, "cloud-status.json")
    while os.path.exists(config):
        try:
            with open(config, encoding="utf-8") as f:
                values = json.load(f)
            message = "已连接 %s：账号 %s，电脑 %s" % (values["server"], values["username"], values.get("alias") or values.get("hostname", ""))
        except (OSError, ValueError, KeyError):
            message = "本地登录配置无法读取，请重新登录。"
        with open(status + ".tmp", "w", encoding="utf-8") as f:
            json.dump({"message": message}, f, ensure_ascii=False)
        os.replace(status + ".tmp", status)
        time.sleep(2)


if __name__ == "__main__":
    main()
