/*
 * Reads command-line switches and either grants the Everyone (World SID) group access rights on
 * the program's own folder and on shared, all-users and Documents folders, or launches the first
 * application executable found beside it. Main looks for the switches in a fixed order, and DoOld
 * and DoNew build the target paths and hand them to SetPrivileges. SetPrivileges applies the
 * rights in two passes: first as inheritable rules on directories, then as explicit rules on each
 * file. Flags choose whether the directory itself, its subdirectories recursively, or both are
 * covered, and whether a missing directory is created first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace InstallHelper {
    static class Program {
        [STAThread]
        static void Main(string[] Args) {
            // Order matters: if several switches are passed, only the first listed here runs, so
            // "/NEW_KM /OLD" runs DoOld. Matching is exact and case-sensitive, so "/old" falls
            // through to DoStart.
            var Actions = new Tuple<string, Action>[] {
                Tuple.Create<string, Action>("/OLD", DoOld), 
                Tuple.Create<string, Action>("/NEW_DK", DoNewDK), 
                Tuple.Create<string, Action>("/NEW_KM", DoNewKM), 
            };
            foreach (var Action in Actions) {
                if (Args.Contains(Action.Item1)) {
                    Action.Item2();
                    return;
                }
            }
            // Reached only when no switch matched, including when there are no arguments.
            DoStart();
        }

        static void DoOld() {
            string ParentDir = Application.StartupPath;
            string SharedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "TorsaVio Shared");
            string KeyMagicPath = Path.Combine(ParentDir, "KeyMagic.exe");
            // Grants read and execute rights on the startup folder and on the files directly in
            // it. The next call then grants full control on every subfolder and its files,
            // recursively, but not on the top folder itself.
            SetPrivileges(ParentDir, FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, SetPrivFlag.IncludeParentDir);
            SetPrivileges(ParentDir, FileSystemRights.FullControl, SetPrivFlag.IncludeSubDir);
            // EnsureDir is not set here, so if the shared folder does not exist, nothing is
            // changed.
            SetPrivileges(SharedDir, FileSystemRights.FullControl, SetPrivFlag.IncludeParentDir);
            // This launch is not inside a try block, so a failure to start the process propagates
            // out of Main.
            Process.Start(KeyMagicPath, "/BMP_CODE");
        }

        static void DoNew(string progDir) {
            string ParentDir = Application.StartupPath;
            string AllUserDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), progDir);
            string MyDocDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), progDir);
            // Backup lies inside MyDocDir, but it is created only by the later call. So the
            // recursive pass on MyDocDir reaches it only if it already existed.
            string BackupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), progDir, "Backup");
            SetPrivileges(ParentDir, FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, SetPrivFlag.IncludeParentDir);
            // The all-users folder is not created here; if it is absent, this call does nothing.
            SetPrivileges(AllUserDir, FileSystemRights.FullControl, SetPrivFlag.IncludeParentDir | SetPrivFlag.IncludeSubDir);
            SetPrivileges(MyDocDir, FileSystemRights.FullControl, SetPrivFlag.IncludeParentDir | SetPrivFlag.IncludeSubDir | SetPrivFlag.EnsureDir);
            SetPrivileges(BackupDir, FileSystemRights.FullControl, SetPrivFlag.IncludeParentDir | SetPrivFlag.IncludeSubDir | SetPrivFlag.EnsureDir);
        }

        static void DoNewDK() {
            DoNew("Key Navigator");
        }

        static void DoNewKM() {
            DoNew("KeyMagic pro");
        }

        static void DoStart() {
            // Candidates are tried in this order, and only the first one that exists is started.
            string[] apps = {
                Path.Combine(Application.StartupPath, "KeyMagic.exe"),
                Path.Combine(Application.StartupPath, "KeyMagPro.exe"),
                Path.Combine(Application.StartupPath, "KeyNav.exe")
            };
            try {
                foreach (var it in apps) {
                    if (File.Exists(it)) {
                        Process.Start(it);
                        break;
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Bit flags combined with |. Each value is a distinct power of two, so each one can be
        /// tested independently.
        /// </summary>
        enum SetPrivFlag {
            None = 0,
            IncludeParentDir = 1,
            IncludeSubDir = 2,
            EnsureDir = 4
        }

        /// <summary>
        /// True only when every bit of mask is present in flags. With mask None it is always true.
        /// </summary>
        static bool IsFlagSet(SetPrivFlag flags, SetPrivFlag mask) {
            return (flags & mask) == mask;
        }

        /// <summary>
        /// Each pass has its own try block, so a failure in the directory pass still lets the file
        /// pass run. However, an exception inside a pass stops the rest of that pass's recursion.
        /// </summary>
        static void SetPrivileges(string pathParent, FileSystemRights rights, SetPrivFlag flags) {
            try {
                DirRights_SetControlToEveryBody(pathParent, rights, flags);
            } catch { }
            try {
                FileRights_SetToAll(pathParent, GetFileSystemAccessRule(WellKnownSidType.WorldSid, rights), flags);
            } catch { }
        }

        static void _EnsureAllDirectoriesInPath(string path) {
            try {
                if (!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
            } catch { }
        }

        /// <summary>
        /// Adds an Allow rule for the World SID that inherits to child folders and files.
        /// NoPropagateInherit limits this inheritance to direct children. The rule is added to the
        /// existing access list rather than replacing it.
        /// </summary>
        static void _DirRights_SetControlToEveryBody(string Dir, FileSystemRights Rights) {
            if (Directory.Exists(Dir)) {
                DirectorySecurity DirSecurity = Directory.GetAccessControl(Dir);
                SecurityIdentifier SecID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                DirSecurity.AddAccessRule(new FileSystemAccessRule(SecID, Rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                Directory.SetAccessControl(Dir, DirSecurity);
            }
        }

        /// <summary>
        /// The recursive call ORs IncludeParentDir into the caller's flags. So every folder below
        /// gets the rule even when the top call asked only for IncludeSubDir. EnsureDir is also
        /// passed down, but it has no effect on folders that already exist.
        /// </summary>
        static void DirRights_SetControlToEveryBody(string pathParent, FileSystemRights rights, SetPrivFlag flags) {
            if (IsFlagSet(flags, SetPrivFlag.EnsureDir)) {
                _EnsureAllDirectoriesInPath(pathParent);
            }
            if (Directory.Exists(pathParent)) {
                if (IsFlagSet(flags, SetPrivFlag.IncludeParentDir)) {
                    _DirRights_SetControlToEveryBody(pathParent, rights);
                }
                if (IsFlagSet(flags, SetPrivFlag.IncludeSubDir)) {
                    foreach (var it in Directory.EnumerateDirectories(pathParent)) {
                        DirRights_SetControlToEveryBody(it, rights, SetPrivFlag.IncludeParentDir | flags);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an Allow rule for the given well-known SID, with the same inheritance and
        /// propagation settings used for directories.
        /// </summary>
        static FileSystemAccessRule GetFileSystemAccessRule(WellKnownSidType sid, FileSystemRights rights) {
            return new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), rights
                , InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                , PropagationFlags.NoPropagateInherit, AccessControlType.Allow
            );
        }

        /// <summary>
        /// Only files directly in Dir are changed; subfolders are reached through the caller's
        /// recursion.
        /// </summary>
        static void _FileRights_AllFile(string Dir, FileSystemAccessRule ar) {
            if (Directory.Exists(Dir)) {
                foreach (var it in Directory.EnumerateFiles(Dir)) {
                    if (File.Exists(it)) {
                        FileSecurity Sec = File.GetAccessControl(it);
                        Sec.AddAccessRule(ar);
                        File.SetAccessControl(it, Sec);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same recursion as DirRights_SetControlToEveryBody, but without the EnsureDir
        /// step. Every subfolder below gets IncludeParentDir, so all of their files are covered.
        /// </summary>
        static void FileRights_SetToAll(string pathParent, FileSystemAccessRule ar, SetPrivFlag flags) {
            if (Directory.Exists(pathParent)) {
                if (IsFlagSet(flags, SetPrivFlag.IncludeParentDir)) {
                    _FileRights_AllFile(pathParent, ar);
                }
                if (IsFlagSet(flags, SetPrivFlag.IncludeSubDir)) {
                    foreach (var it in Directory.EnumerateDirectories(pathParent)) {
                        FileRights_SetToAll(it, ar, flags | SetPrivFlag.IncludeParentDir);
                    }
                }
            }
        }
    }
}
