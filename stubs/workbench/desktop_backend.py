# Stand-in for the local workbench backend (not this project's code): the server of server.py,
# as the installed client starts it.
from workbench.server import main

if __name__ == "__main__":
    main()
