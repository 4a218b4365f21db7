/*
 * Runs the built program as a separate dotnet process for each switch and checks what it did to
 * the file system. Each test seeds files in cache folders at the root of "/", in per-user profile
 * folders under a fake home, and sometimes in Features.xml under a fake config folder. It then
 * runs the program and asserts which files and folders remain. xUnit builds a new instance per
 * test, so each test gets its own temporary folder. Dispose removes that folder and both root
 * cache folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The drive switches all work on the root of "/", so no two tests may run at once.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace FreeCache.Tests
{
    // ------------------------------------------------------------------------
    // Starts the built program as users do, with HOME and XDG_CONFIG_HOME in a temporary folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Equals "/" plus Settings.DalvoniaCacheDirName with the default product name; the second
        /// constant is the older folder that -mvint moves into it.
        /// </summary>
        private const string c_CacheDir = "/_DalvoniaCache";
        private const string c_OldCacheDir = "/_Dalvonia IntelligentCache";

        private readonly string m_Temp = Directory.CreateTempSubdirectory( "freecache" ).FullName;

        // --------------------------------------------------------------------
        public void Dispose()
        {
            // Deleted recursively and only when present, since most tests create only some of
            // these folders.
            foreach ( var L_Dir in new[] { m_Temp, c_CacheDir, c_OldCacheDir } )
            {
                if ( Directory.Exists( L_Dir ) )
                    Directory.Delete( L_Dir, true );
            }
        }

        // --------------------------------------------------------------------
        private void Run( params string[] args )
        {
            var L_Info = new ProcessStartInfo( "dotnet" );
            L_Info.ArgumentList.Add( Path.Combine( AppContext.BaseDirectory, "FreeCache.dll" ) );
            foreach ( var L_Arg in args )
                L_Info.ArgumentList.Add( L_Arg );
            // The current user's home is home/me. Profile places other users beside it under home,
            // and the profile tests expect the program to reach those siblings too.
            L_Info.Environment["HOME"] = Path.Combine( m_Temp, "home", "me" );
            // On Unix, .NET resolves the ApplicationData special folder from XDG_CONFIG_HOME, so
            // WriteFeatures' file under config matches the path LoadFeaturesXML builds.
            L_Info.Environment["XDG_CONFIG_HOME"] = Path.Combine( m_Temp, "config" );

            using ( var L_Process = Process.Start( L_Info ) )
            {
                L_Process.WaitForExit();
                // Every switch, including an unknown one or none, is expected to exit with code 0.
                Assert.Equal( 0, L_Process.ExitCode );
            }
        }

        // --------------------------------------------------------------------
        // Creates the file, with its folders, and returns its path.
        private static string MakeFile( params string[] parts )
        {
            string L_Path = Path.Combine( parts );
            // CreateDirectory builds every missing level and does nothing when the folder exists,
            // so tests can seed several files in one tree.
            Directory.CreateDirectory( Path.GetDirectoryName( L_Path ) );
            File.WriteAllText( L_Path, "x" );
            return L_Path;
        }

        // --------------------------------------------------------------------
        private string Profile( string user, string product )
        {
            // A Windows-style roaming application-data path under the given user's fake home;
            // product picks the product folder.
            return Path.Combine( m_Temp, "home", user, "AppData", "Roaming", "Zenmevio", product );
        }

        // --------------------------------------------------------------------
        private void WriteFeatures( string content )
        {
            File.WriteAllText( MakeFile( m_Temp, "config", "Zenmevio", "Dalvonia", "Features.xml" ), content );
        }

        // --------------------------------------------------------------------
        [Theory]
        [InlineData()]
        [InlineData( "-unknown" )]
        public void WithoutAKnownSwitchNothingIsTouched( params string[] args )
        {
            // InlineData() binds an empty array to params, so this case runs the program with no
            // arguments at all.
            string L_Cached = MakeFile( c_CacheDir, "p", "BackupCache", "f" );
            string L_Roaming = MakeFile( Profile( "me", "Dalvonia" ), "f" );

            Run( args );

            Assert.True( File.Exists( L_Cached ) );
            Assert.True( File.Exists( L_Roaming ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void ClrRemovesTheCacheFolder()
        {
            MakeFile( c_CacheDir, "p", "BackupCache", "f" );

            Run( "-clr" );

            Assert.False( Directory.Exists( c_CacheDir ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void MvintMovesTheOldCacheFolder()
        {
            MakeFile( c_OldCacheDir, "p", "ThumbsCache", "f" );

            Run( "-mvint" );

            Assert.False( Directory.Exists( c_OldCacheDir ) );
            // The whole tree moves, so the nested file keeps its relative path under the new name.
            Assert.True( File.Exists( Path.Combine( c_CacheDir, "p", "ThumbsCache", "f" ) ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void MvintKeepsTheOldFolderWhenAFileStandsInTheNewOne()
        {
            string L_Old = MakeFile( c_OldCacheDir, "f" );
            MakeFile( c_CacheDir, "f" );

            Run( "-mvint" );

            // Only the old file's survival is checked: when names clash, the old folder must not
            // be deleted.
            Assert.True( File.Exists( L_Old ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void MvintappdMovesTheFolderInEveryProfile()
        {
            // The nested s/f checks that subfolders move too. The second user checks that profiles
            // other than the current one are included.
            MakeFile( Profile( "me", "Dalvonia Intelligent" ), "s", "f" );
            MakeFile( Profile( "other", "Dalvonia Intelligent" ), "f" );

            Run( "-mvintappd" );

            Assert.False( Directory.Exists( Profile( "me", "Dalvonia Intelligent" ) ) );
            Assert.True( File.Exists( Path.Combine( Profile( "me", "Dalvonia" ), "s", "f" ) ) );
            Assert.True( File.Exists( Path.Combine( Profile( "other", "Dalvonia" ), "f" ) ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void MvintappdReplacesAnExistingTarget()
        {
            MakeFile( Profile( "me", "Dalvonia Intelligent" ), "f" );
            string L_Stale = MakeFile( Profile( "me", "Dalvonia" ), "stale" );
            MakeFile( Profile( "me", "Dalvonia" ), "f" );

            Run( "-mvintappd" );

            // The stale file exists only in the target, so its absence shows the target was
            // replaced rather than merged.
            Assert.False( File.Exists( L_Stale ) );
            Assert.True( File.Exists( Path.Combine( Profile( "me", "Dalvonia" ), "f" ) ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void RmappdRemovesTheFolderInEveryProfile()
        {
            string L_Kept = MakeFile( Profile( "me", "Other" ), "f" );
            MakeFile( Profile( "me", "Dalvonia" ), "f" );
            MakeFile( Profile( "other", "Dalvonia" ), "f" );

            Run( "-rmappd" );

            Assert.False( Directory.Exists( Profile( "me", "Dalvonia" ) ) );
            Assert.False( Directory.Exists( Profile( "other", "Dalvonia" ) ) );
            // A sibling folder in the same profile must survive, so removal is limited to the
            // product's own folder.
            Assert.True( File.Exists( L_Kept ) );
        }

        // --------------------------------------------------------------------
        [Fact]
        public void CofEmptiesTheCacheSubfoldersOnTheDriveAndInFeatures()
        {
            MakeFile( c_CacheDir, "p", "BackupCache", "f" );
            MakeFile( c_CacheDir, "p", "DeDupTemp", "d", "f" );
            // Only BackupCache, DeDupTemp and ThumbsCache are emptied. They are looked for one
            // level below the drive cache (p here) and directly inside the Features cache folder,
            // and other folders such as Other keep their files.
            string L_Kept = MakeFile( c_CacheDir, "p", "Other", "f" );
            string L_Folder = Path.Combine( m_Temp, "cache" );
            MakeFile( L_Folder, "ThumbsCache", "d", "f" );
            string L_KeptInFolder = MakeFile( L_Folder, "Other", "f" );
            WriteFeatures( "<Features><CacheFolder>" + L_Folder + "</CacheFolder></Features>" );

            Run( "-cof" );

            // GetFileSystemEntries throws on a missing folder, so these asserts also require the
            // emptied subfolders themselves to remain.
            Assert.Empty( Directory.GetFileSystemEntries( Path.Combine( c_CacheDir, "p", "BackupCache" ) ) );
            Assert.Empty( Directory.GetFileSystemEntries( Path.Combine( c_CacheDir, "p", "DeDupTemp" ) ) );
            Assert.Empty( Directory.GetFileSystemEntries( Path.Combine( L_Folder, "ThumbsCache" ) ) );
            Assert.True( File.Exists( L_Kept ) );
            Assert.True( File.Exists( L_KeptInFolder ) );
        }

        // --------------------------------------------------------------------
        [Theory]
        [InlineData( null )]
        [InlineData( "<Features><CacheFolder>" )]
        public void CofWithoutLoadableFeaturesStillEmptiesTheDriveCache( string features )
        {
            MakeFile( c_CacheDir, "p", "BackupCache", "f" );
            // null leaves Features.xml absent, and the unclosed element makes it not well-formed.
            // These are the two cases where LoadFeaturesXML returns false, and the drive cache
            // must be emptied either way.
            if ( features != null )
                WriteFeatures( features );

            Run( "-cof" );

            Assert.Empty( Directory.GetFileSystemEntries( Path.Combine( c_CacheDir, "p", "BackupCache" ) ) );
        }
    }
}
