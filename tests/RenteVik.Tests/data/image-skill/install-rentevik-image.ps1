# Test data: the bundled skill's Windows installer script, which ImageUpdaterRepair runs on Windows
# with -RepairUpdater. This copy is never run on the build machine and registers nothing.
param([switch]$RepairUpdater)
exit 0
