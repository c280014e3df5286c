@echo off
"%~dp0Installer.exe" install "%~1"
pause
