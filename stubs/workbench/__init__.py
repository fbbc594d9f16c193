# Stand-in for the local workbench backend package (not this project's code); see server.py.
