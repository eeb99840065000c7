// What the installer does with the incoming package, decided by DesktopRelease.Compare and Plan.
internal enum UpdateAction { NewInstall, Upgrade, KeepNewer, AlreadyInstalled, Repair, Migrate }
