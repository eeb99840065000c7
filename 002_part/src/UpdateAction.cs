// What the installer does with the incoming package, decided by DesktopRelease.Compare and Plan;
// Relayed: a copy outside the INK folder installs it (InstallerHandoff.RelayIfInside).
internal enum UpdateAction { NewInstall, Upgrade, KeepNewer, AlreadyInstalled, Repair, Migrate, Relayed }
