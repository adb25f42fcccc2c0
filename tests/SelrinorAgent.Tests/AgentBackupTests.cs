/*
 * Exercises the agent's storage, backup and restore code against local folder targets, all under
 * one temp root per test run. AgentTestLibrary's static constructor moves the config folders and
 * turns on the per-user library before any test reaches them, and NewDir records each folder it
 * makes so that each test class's Dispose can delete them through RemoveDirs. The connection test
 * writes, lists, reads part of and removes one object. The backup tests back up a generated folder
 * twice with an encryption password, clean out a stray object, validate, restore and compare
 * bytes, then show that a changed password is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Selrinor;
using Xunit;

// The agent's user library and keychain sit in a temp folder for the whole test run, as with
// "-debug" (per-user folder), with the config folder moved by XDG_CONFIG_HOME. Each test removes
// the folders it made.
public class AgentTestLibrary
{
    /// <summary>
    /// A fresh GUID in "N" form (32 hex digits, no hyphens) keeps each run's files apart;
    /// RemoveDirs deletes only the folders NewDir listed, never Root itself.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "selrinor-agent-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once, after Root is set and before any static member is first used, so the environment
    /// and UsePerUserFolder are in place before NewLocalTarget or a test creates anything.
    /// </summary>
    static AgentTestLibrary()
    {
        Directory.CreateDirectory(Root);
        // Both variables name the same folder, so the config lands in Root/config whichever of the
        // two the config lookup reads.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "config"));
        UserLibrary.UsePerUserFolder = true;
    }

    /// <summary>
    /// Folders NewDir made since the last RemoveDirs; one static list shared by every test class.
    /// </summary>
    static List<string> dirs = new List<string>();

    public static string NewDir(string theName)
    {
        // The name plus the first 8 hex digits of a GUID, e.g. "dest-3f9a0c1b", keeps two folders
        // with the same name apart within one Root.
        string dir = Path.Combine(Root, theName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        dirs.Add(dir);
        return dir;
    }

    public static void RemoveDirs()
    {
        // Each folder goes with everything in it, and the list is then emptied for the next test.
        dirs.ForEach(d => Directory.Delete(d, true));
        dirs.Clear();
    }

    public static Target NewLocalTarget(string theDir)
    {
        FError error = null;
        Target target = new Target(Guid.NewGuid().ToString().ToUpper(), new Uri("file://" + theDir), new TargetSchedule(TargetScheduleType.Manual, 1, 0, 0, 24, 24, false, 0, 0), 4);
        // The message is the error's text, or empty while error stays null, since "" + null is "".
        Assert.True(target.SetSecret("folder", ref error), "" + error);
        return target;
    }
}

public class TargetConnectionLocalTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test's folders
    /// go as soon as it ends.
    /// </summary>
    public void Dispose()
    {
        AgentTestLibrary.RemoveDirs();
    }

    [Fact]
    public void FolderTargetWritesListsReadsAndDeletesAFile()
    {
        string dest = AgentTestLibrary.NewDir("dest");
        Target target = AgentTestLibrary.NewLocalTarget(dest);
        FError error = null;
        TargetConnection conn = TargetConnection.NewTargetConnection(target, ref error);
        // The destination is empty, so the write has to create COMPUTER/objects/ab itself before
        // the file read below can find it; paths use '/' separators.
        string path = dest + "/COMPUTER/objects/ab/cdef";
        byte[] data = Encoding.UTF8.GetBytes("some object data");

        using (MemoryStream ms = new MemoryStream(data)) {
            // Offset 0 and length ms.Length write the whole 16-byte stream.
            Assert.True(conn.WriteDataToFile(ms, 0, ms.Length, path, null, null, ref error), "" + error);
        }
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dest, "COMPUTER/objects/ab/cdef")));

        // Names are relative to the listed folder, so the only key is "cdef".
        Dictionary<string, Item> items = conn.GetItemsByName(dest + "/COMPUTER/objects/ab", null, ref error);
        Assert.Equal(new[] { "cdef" }, items.Keys.ToArray());
        Assert.Equal((ulong)data.Length, items["cdef"].FileSize);

        using (MemoryStream ms = new MemoryStream()) {
            // Offset 5 and length 6 pick bytes 5 to 10 of "some object data", which spell
            // "object".
            Assert.True(conn.GetContentsOfRangeOfFile(path, 5, 6, ms, null, null, ref error), "" + error);
            Assert.Equal("object", Encoding.UTF8.GetString(ms.ToArray()));
        }

        Assert.True(conn.RemoveItem(path, null, ref error), "" + error);
        Assert.False(File.Exists(Path.Combine(dest, "COMPUTER/objects/ab/cdef")));
        // exists starts true, so the assertion below proves FileExists cleared it instead of
        // leaving it untouched.
        bool exists = true;
        ulong size = 0;
        Assert.True(conn.FileExists(ref exists, path, ref size, null, ref error), "" + error);
        Assert.False(exists);
        using (MemoryStream ms = new MemoryStream()) {
            // Reading a removed file fails by returning false and setting error to
            // ERROR_NOT_FOUND; it does not throw.
            Assert.False(conn.GetContentsOfFile(path, ms, null, null, ref error));
            Assert.Equal(FError.ERROR_NOT_FOUND, error.Code);
        }
    }
}

public class BackupAndRestoreTests : IDisposable
{
    public void Dispose()
    {
        AgentTestLibrary.RemoveDirs();
    }

    /// <summary>
    /// One object serves as delegate for both the scanner and the restorer; every error either side
    /// reports is kept as "path: message" so an assertion can print them, and the other callbacks
    /// give fixed answers.
    /// </summary>
    internal class RecordingDelegate : FileScannerDelegate, StandardRestorerDelegate
    {
        public List<string> Errors = new List<string>();
        public bool RestoreSucceeded;

        public bool TargetConnectionShouldRetryOnTransientError(ref FError error) { return true; }
        public void RepoHeadBlobKeyDidChange(Repo theRepo, BlobKey theFromBlobKey, BlobKey theToBlobKey, bool rewrite) { }
        public void RepoHeadBlobKeyWasDeleted(Repo theRepo) { }
        public bool DataTransferDidUploadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error) { return true; }
        public bool DataTransferDidDownloadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error) { return true; }
        public void DataTransferDidFail() { }
        public HTTPThrottle DataTransferDelegateHTTPThrottle() { return null; }
        public bool FileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error) { return true; }
        public bool FileScannerErrorWasAdded(FError theError, string thePath, ref FError error) { lock (Errors) { Errors.Add(thePath + ": " + theError); } return true; }
        /// <summary>
        /// Never asks to pause, and reports a CPU usage of 100.
        /// </summary>
        public bool FileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref FError error) { isPauseRequested = false; theCpuUsage = 100; return true; }
        public void FileScannerWillStartBackingUpBucket(string theBucketUUID, string theTargetUUID) { }
        public void FileScannerDidFinishBackingUpBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount) { }
        public void FileScannerDelegateAddToLog(string str) { }
        public bool FileScannerShouldContinue() { return true; }
        public int FileScannerDelegateErrorCount() { return Errors.Count; }
        public bool StandardRestorerMessageDidChange(string theMessage) { return false; }
        public bool StandardRestorerFileBytesRestoredDidChange(ulong theTransferred) { return false; }
        public bool StandardRestorerTotalFileBytesToRestoreDidChange(ulong theTotal) { return false; }
        public bool StandardRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath) { lock (Errors) { Errors.Add(thePath + ": " + theErrorMessage); } return false; }
        /// <summary>
        /// Set only by the success callback, so a test can tell a restore that reported success
        /// from one that merely reported no errors.
        /// </summary>
        public void StandardRestorerDidSucceed() { RestoreSucceeded = true; }
        public void StandardRestorerDidFail(FError theError) { Errors.Add("restore: " + theError); }
    }

    static Dictionary<string, byte[]> WriteSourceFolder(string theDir)
    {
        // Seed 7 gives big.bin and nested/c.bin the same bytes on every run.
        Random random = new Random(7);
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        files["a.txt"] = Encoding.UTF8.GetBytes("first file\n");
        files["empty.dat"] = new byte[0];
        files["big.bin"] = new byte[300000];
        random.NextBytes(files["big.bin"]);
        // 500 copies of the 17-character line make 8,500 bytes of repeated plain text, which the
        // check on the stored files below looks for.
        files["nested/b.txt"] = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("nested file line\n", 500)));
        files["nested/c.bin"] = new byte[5000];
        random.NextBytes(files["nested/c.bin"]);
        foreach (var f in files) {
            // Keys are relative paths with '/', so "nested/b.txt" needs its nested folder made
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(theDir, f.Key)));
            File.WriteAllBytes(Path.Combine(theDir, f.Key), f.Value);
        }
        return files;
    }

    // A backup, started behind the licence check (a trial started the program's own way), of a
    // folder to a folder target with an encryption password, restored into another folder.
    [Fact]
    public void BackedUpFolderRestoresWithIdenticalBytes()
    {
        string source = AgentTestLibrary.NewDir("source");
        Dictionary<string, byte[]> files = WriteSourceFolder(source);
        Target target = AgentTestLibrary.NewLocalTarget(AgentTestLibrary.NewDir("dest"));
        FError error = null;
        string computerUUID = Guid.NewGuid().ToString().ToUpper();
        // The computer UUID is tied to the target in the shared config before the password and
        // bucket are set up under that UUID.
        Assert.True(AppConfig.Shared.SetComputerUUIDForTargetUUID(computerUUID, target.UUID, ref error), "" + error);
        Assert.True(target.SetEncryptionPasswordForComputerUUID("correct horse", computerUUID, ref error), "" + error);
        Bucket bucket = BucketFactory.SharedFactory.CreateBucket(target, computerUUID, source, new HashSet<string>(), Bucket.StorageType.S3, ref error);
        Assert.True(bucket != null, "" + error);

        bool isLicensed = false, isTrial = false;
        uint trialDaysLeft = 0;
        // The trial has to be started before the committer runs; the check passes when the app is
        // licensed or when trial days remain.
        Assert.True(AppConfig.Shared.StartTrial(null, null, false, ref error), "" + error);
        Assert.True(AppConfig.Shared.IsLicensed(ref isLicensed, ref isTrial, ref trialDaysLeft, ref error), "" + error);
        Assert.True(isLicensed || trialDaysLeft > 0);

        RecordingDelegate fsd = new RecordingDelegate();
        // The first commit stores every file; any error the scanner reports fails the test with
        // the full list.
        Assert.True(new Committer(new BackupParamSet(target, computerUUID), fsd).Commit(ref error), "" + error);
        Assert.True(fsd.Errors.Count == 0, string.Join("\n", fsd.Errors));

        // A second backup after a change stores only what changed and tops up the packs; thinning
        // keeps both records of this hour.
        files["nested/b.txt"] = Encoding.UTF8.GetBytes("changed nested file line\n");
        File.WriteAllBytes(Path.Combine(source, "nested/b.txt"), files["nested/b.txt"]);
        Assert.True(new Committer(new BackupParamSet(target, computerUUID) { ThinBackups = true }, fsd).Commit(ref error), "" + error);
        Assert.True(fsd.Errors.Count == 0, string.Join("\n", fsd.Errors));

        // Nothing is stored in the clear at the target.
        foreach (string stored in Directory.GetFiles(Uris.GetPath(target.Endpoint), "*", SearchOption.AllDirectories)) {
            Assert.DoesNotContain("nested file line", File.ReadAllText(stored));
        }

        // The bucket is read back from the target, so validation and restore use what was stored
        // rather than the object in memory.
        List<Bucket> buckets = BucketFactory.SharedFactory.GetBuckets(target, computerUUID, null, ref error);
        Assert.True(buckets != null, "" + error);
        Bucket savedBucket = buckets.Single(b => b.BucketUUID == bucket.BucketUUID);
        BlobKey head;
        Commit commit;
        using (Repo repo = Repo.NewRepo(savedBucket, fsd, null, null, ref error)) {
            head = repo.GetHeadBlobKey(ref error);
            Assert.True(head != null, "" + error);
            commit = repo.GetCommit(head, ref error);
            Assert.True(commit != null && commit.IsComplete, "" + error);
            // A parent key shows that the second backup's commit links back to the first one.
            Assert.NotNull(commit.ParentCommitBlobKey);
        }

        // Object cleanup removes an object no backup record refers to (as left by an interrupted
        // upload) and keeps the rest; validation of the backup then finds nothing wrong.
        string strayObjectPath = Uris.GetPath(target.Endpoint) + "/" + computerUUID + "/objects/ff/" + new string('0', 38);
        // 200 zero bytes are written straight through a new connection, so no backup record refers
        // to them.
        using (MemoryStream stray = new MemoryStream(new byte[200])) {
            Assert.True(TargetConnection.NewTargetConnection(target, ref error).WriteDataToFile(stray, 0, stray.Length, strayObjectPath, null, null, ref error), "" + error);
        }
        Assert.True(new Committer(new BackupParamSet(target, computerUUID), fsd).RemoveUnreferencedObjects(ref error), "" + error);
        Assert.False(File.Exists(strayObjectPath));
        // Validate returns nothing; whatever it finds arrives as errors on fsd, which the next
        // line checks.
        new BucketValidator(savedBucket, fsd, null).Validate();
        Assert.True(fsd.Errors.Count == 0, string.Join("\n", fsd.Errors));
        string restoreDir = Path.Combine(AgentTestLibrary.NewDir("restore"), "restored");
        // An older, longer file already there is overwritten whole.
        Directory.CreateDirectory(restoreDir);
        File.WriteAllText(Path.Combine(restoreDir, "a.txt"), new string('x', 1000));
        // 1,000 'x' characters with a date in 2000 are longer than the 11-byte "first file\n", so
        // the byte comparison below also proves the file was cut to its new length.
        File.SetLastWriteTimeUtc(Path.Combine(restoreDir, "a.txt"), new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        RecordingDelegate srd = new RecordingDelegate();
        // The restore goes from the head commit's tree into restoreDir; the remaining arguments
        // are passed as they stand.
        using (StandardRestorer restorer = new StandardRestorer(new RestorerParamSet(savedBucket, head, commit.TreeBlobKey, null, restoreDir, 0, GlacierRetrievalTier.Standard), srd)) {
            restorer.Restore();
        }
        Assert.True(srd.Errors.Count == 0, string.Join("\n", srd.Errors));
        Assert.True(srd.RestoreSucceeded);
        foreach (var f in files) {
            Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(restoreDir, f.Key)));
        }
        // All five files are counted, the empty one too, which shows nothing extra was restored.
        Assert.Equal(files.Count, Directory.GetFiles(restoreDir, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void WrongEncryptionPasswordIsRefused()
    {
        Target target = AgentTestLibrary.NewLocalTarget(AgentTestLibrary.NewDir("dest"));
        string computerUUID = Guid.NewGuid().ToString().ToUpper();
        FError error = null;
        Assert.True(target.SetEncryptionPasswordForComputerUUID("the right one", computerUUID, ref error), "" + error);
        Assert.NotNull(BucketFactory.SharedFactory.CreateBucket(target, computerUUID, AgentTestLibrary.NewDir("source"), new HashSet<string>(), Bucket.StorageType.S3, ref error));

        // Replaces the stored password for this computer, while the bucket created above under the
        // right password stays at the target.
        Assert.True(target.SetEncryptionPasswordForComputerUUID("a wrong one", computerUUID, ref error), "" + error);
        // With the wrong password no encryptor is made, and error says why.
        Assert.Null(ObjectEncryptor.NewObjectEncryptor(target, computerUUID, null, ref error));
        Assert.Equal(FError.ERROR_INVALID_PASSWORD, error.Code);
        // Listing buckets fails too, because it needs the right password.
        Assert.Null(BucketFactory.SharedFactory.GetBuckets(target, computerUUID, null, ref error));
    }
}
