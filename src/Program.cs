/*
 * Command-line maintenance tool that clears, moves or trims cache and per-user application data
 * folders, choosing one action from the first argument. Each action walks a set of candidate
 * folders, either the root of every ready fixed drive or each profile folder beside the current
 * user's, and works on each one inside its own try block. A failure on one drive or profile
 * therefore skips only that one. The three directory helpers do the file work: RemoveDirectory
 * calls EmptyDirectory before deleting, and moves are done as CopyDirectory followed by
 * RemoveDirectory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Dalvonia;

namespace FreeCache
{
    // ------------------------------------------------------------------------
    class Program
    {
        #region Directory And File Manipulation
        // --------------------------------------------------------------------
        public static void EmptyDirectory( string DirectoryPath )
        {
            // A missing directory is a no-op rather than an error, so callers can pass paths that
            // may not exist.
            if ( !Directory.Exists( DirectoryPath ) )
                return;

            var L_Directory = new DirectoryInfo( DirectoryPath );

            // Each file is deleted on its own and failures are ignored, so a locked file stays
            // while the rest go. The directory itself is never removed.
            foreach ( var file in L_Directory.GetFiles() )
            {
                try
                {
                    file.Delete();
                }
                catch ( Exception )
                {
                }
            }

            // Subfolders are removed recursively after the files. One that fails in part is left
            // as it is, and the loop goes on.
            foreach ( var folder in L_Directory.GetDirectories() )
            {
                try
                {
                    folder.Delete( true );
                }
                catch ( Exception )
                {
                }
            }
        }

        // --------------------------------------------------------------------
        private static void CopyDirectory( DirectoryInfo source, DirectoryInfo destination )
        {
            // Copies the tree recursively and creates each destination level before its contents
            // are copied.
            if ( !destination.Exists )
            {
                destination.Create();
            }

            // Copy all files.
            var files = source.GetFiles();
            foreach ( var file in files )
            {
                // CopyTo is called without overwrite, so a file that already exists at the
                // destination throws and ends the whole copy. Callers catch this, which means an
                // interrupted move leaves the source in place.
                file.CopyTo( Path.Combine( destination.FullName, file.Name ) );
            }

            // Process subdirectories.
            var dirs = source.GetDirectories();
            // Recursion mirrors the source tree one level at a time. For example, source\a\b
            // becomes destination\a\b.
            foreach ( var dir in dirs )
            {
                // Get destination directory.
                string destinationDir = Path.Combine( destination.FullName, dir.Name );

                // Call CopyDirectory() recursively.
                CopyDirectory( dir, new DirectoryInfo( destinationDir ) );
            }
        }

        // --------------------------------------------------------------------
        private static void RemoveDirectory( string path )
        {
            if ( false == Directory.Exists( path ) )
                return;

            // Emptying first lets every file and subfolder that can be deleted go, even when the
            // recursive delete below fails on a locked entry and its exception is swallowed.
            EmptyDirectory( path );

            try
            {
                Directory.Delete( path, true );
            }
            catch ( Exception )
            {
            }
        }
        #endregion
        private static void Main( string[] args )
        {
            // Invariant culture keeps any culture-dependent formatting and comparison the same on
            // every machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // With no arguments, or with an argument that matches no case below, the program exits
            // without doing anything.
            if ( args.Length == 0 )
            {
                return;
            }
            switch ( args[0] )
            {
                case "-clr":
                    {
                        // Removes the cache folder named by Settings from the root of every ready
                        // fixed drive. Removable, network and not-ready drives are skipped.
                        foreach ( var drv in DriveInfo.GetDrives() )
                        {
                            try
                            {
                                if ( false == drv.IsReady )
                                    continue;

                                if ( drv.DriveType != DriveType.Fixed )
                                    continue;

                                var pseFolder = Path.Combine( drv.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName );

                                // Skips the drive when the combined path is just the drive root,
                                // so the root itself is never passed to RemoveDirectory.
                                if ( pseFolder.Equals( drv.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase ) )
                                    continue;

                                if ( Directory.Exists( pseFolder ) )
                                {
                                    RemoveDirectory( pseFolder );
                                }
                            }
                            catch ( Exception )
                            {
                            }
                        }
                        break;
                    }
                case "-mvint":
                    {
                        // Moves the folder under the old fixed name to the configured cache name
                        // on each ready fixed drive.
                        foreach ( var drv in DriveInfo.GetDrives() )
                        {
                            try
                            {
                                if ( false == drv.IsReady )
                                    continue;

                                if ( drv.DriveType != DriveType.Fixed )
                                    continue;

                                var oldFolder = Path.Combine( drv.RootDirectory.FullName, "_Dalvonia IntelligentCache" );

                                if ( oldFolder.Equals( drv.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase ) )
                                    continue;

                                if ( Directory.Exists( oldFolder ) )
                                {
                                    var pseFolder = Path.Combine( drv.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName );

                                    // The old folder is removed only after the copy returns. A
                                    // copy that throws, for instance on a file already present in
                                    // the target, leaves the old folder for a later run.
                                    CopyDirectory( new DirectoryInfo( oldFolder ), new DirectoryInfo( pseFolder ) );
                                    RemoveDirectory( oldFolder );
                                }
                            }
                            catch ( Exception )
                            {
                            }
                        }
                        break;
                    }
                case "-mvintappd":
                    {
                        // The profile path is cut at its last separator to get the folder that
                        // holds all profiles. For example, C:\Users\name becomes C:\Users, and
                        // every profile under it is scanned, not only the current user's.
                        string profilePath = Environment.GetFolderPath( Environment.SpecialFolder.UserProfile );
                        string[] subdirectoryEntries = Directory.GetDirectories( profilePath.Substring( 0, profilePath.LastIndexOf( Path.DirectorySeparatorChar ) ) );
                        foreach ( string subdirectory in subdirectoryEntries )
                        {
                            try
                            {
                                string oldFolder = Path.Combine( subdirectory, "AppData", "Roaming", "Zenmevio", "Dalvonia Intelligent" );
                                if ( !Directory.Exists( oldFolder ) )
                                    continue;
                                // The target is formed by replacing the old folder name inside the
                                // full path with the product name from Settings. Any match of that
                                // text elsewhere in the path is replaced too.
                                string pseFolder = oldFolder.Replace( "Dalvonia Intelligent", Settings.GetInstance()._brandingVars.ProductName );
                                // An existing target is removed first, because CopyDirectory does
                                // not overwrite files. Without this, any name clash would abort
                                // the move.
                                if ( Directory.Exists( pseFolder ) )
                                    RemoveDirectory( pseFolder );
                                CopyDirectory( new DirectoryInfo( oldFolder ), new DirectoryInfo( pseFolder ) );
                                RemoveDirectory( oldFolder );
                            }
                            catch ( Exception e )
                            {
                                // Unlike the other actions, this one writes errors to the console,
                                // and the loop still goes on to the next profile.
                                Console.WriteLine( e );
                            }
                        }
                        break;
                    }
                case "-rmappd":
                    {
                        string profilePath = Environment.GetFolderPath( Environment.SpecialFolder.UserProfile );
                        string[] subdirectoryEntries = Directory.GetDirectories( profilePath.Substring( 0, profilePath.LastIndexOf( Path.DirectorySeparatorChar ) ) );
                        foreach ( string subdirectory in subdirectoryEntries )
                        {
                            try
                            {
                                // The folder to remove is built from the company and product names
                                // in Settings under each profile's roaming application data.
                                string pseFolder = Path.Combine( subdirectory, "AppData", "Roaming", Settings.GetInstance()._brandingVars.CompanyName, Settings.GetInstance()._brandingVars.ProductName );

                                if ( !Directory.Exists( pseFolder ) )
                                    continue;
                                RemoveDirectory( pseFolder );
                            }
                            catch ( Exception )
                            {
                            }
                        }
                        break;
                    }
                case "-cof":
                    {
                        foreach ( var drv in DriveInfo.GetDrives() )
                        {
                            try
                            {
                                if ( false == drv.IsReady )
                                    continue;

                                if ( drv.DriveType != DriveType.Fixed )
                                    continue;

                                var pseFolder = Path.Combine( drv.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName );

                                if ( pseFolder.Equals( drv.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase ) )
                                    continue;

                                if ( Directory.Exists( pseFolder ) )
                                {
                                    // Only the BackupCache, DeDupTemp and ThumbsCache subfolders
                                    // of each first-level folder are emptied. The folders
                                    // themselves and any other contents stay.
                                    foreach ( string dirPath in Directory.GetDirectories( pseFolder ) )
                                    {
                                        EmptyDirectory( Path.Combine( dirPath, "BackupCache" ) );
                                        EmptyDirectory( Path.Combine( dirPath, "DeDupTemp" ) );
                                        EmptyDirectory( Path.Combine( dirPath, "ThumbsCache" ) );
                                    }
                                }
                            }
                            catch ( Exception )
                            {
                            }
                        }

                        try
                        {
                            // After the per-drive pass, the paths from Settings are emptied as
                            // well, but only when LoadFeaturesXML returns true. UpdatePaths is
                            // called before the three path fields are read, and any exception
                            // skips this step.
                            if ( Settings.GetInstance().LoadFeaturesXML() )
                            {
                                Settings.GetInstance().UpdatePaths();

                                EmptyDirectory( Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory );
                                EmptyDirectory( Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath );
                                EmptyDirectory( Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath );
                            }
                        }
                        catch ( Exception )
                        {
                        }
                        break;
                    }
            }
        }
    }
}
