#!/usr/bin/env bash
# Stand-in for a game server: prints its arguments and a ready line, echoes each line it is sent, exits 0 on "stop".
echo "Starting with arguments: $*"
echo "Server is ready"
while IFS= read -r line; do
    if [ "$line" = "stop" ]; then
        echo "Stopping"
        exit 0
    fi
    echo "$line"
done
