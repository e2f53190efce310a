#!/bin/sh
# Stand-in for the launch target, the game's own program, which is not in this repository.
# It appends the folder it was started in and its arguments to launch-target.log beside it.
echo "$(pwd) $*" >> "$(dirname "$0")/launch-target.log"
