/*
 * Lists the three stages the app moves through for a scan.
 */
using FolderOrbit.Core;

namespace FolderOrbit.App;

public enum Phase { Home, Scanning, Results }
