@echo off
rem Starts the MCP server of the active Elephant version: the folder that manifest.txt beside this file names.
set /p ELEPHANT_VERSION=<"%~dp0manifest.txt"
"%~dp0%ELEPHANT_VERSION%\Elephant.Mcp.exe" %*
