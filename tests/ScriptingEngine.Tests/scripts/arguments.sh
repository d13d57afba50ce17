#!/bin/sh
echo "$@" > arguments.txt
