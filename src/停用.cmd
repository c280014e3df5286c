@echo off
"%~dp0Installer.exe" disable "%~1"
pause
