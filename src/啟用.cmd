@echo off
"%~dp0Installer.exe" enable "%~1"
pause
