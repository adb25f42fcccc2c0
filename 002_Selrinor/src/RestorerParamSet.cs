namespace Selrinor {
    /// <summary>Holds the parameters necessary to perform a restore.</summary>
    public class RestorerParamSet {
        private Bucket bucket;
        private BlobKey commitBlobKey;
        private BlobKey treeBlobKey;
        private string nodeName;
        private string destinationPath;
        private ulong downloadBytesPerSecond;
        private GlacierRetrievalTier tier;
        
        /// <summary>
        /// Builds the parameters for restoring a node of a commit's tree
        /// from a bucket into a destination path.
        /// </summary>
    public RestorerParamSet(Bucket theBucket, BlobKey theCommitBlobKey, BlobKey theTreeBlobKey, string theNodeName, string theDestinationPath, ulong theDownloadBytesPerSecond, GlacierRetrievalTier theTier) {
        this.bucket = theBucket;
        this.commitBlobKey = theCommitBlobKey;
        this.treeBlobKey = theTreeBlobKey;
        this.nodeName = theNodeName;
        this.destinationPath = theDestinationPath;
        this.downloadBytesPerSecond = theDownloadBytesPerSecond;
        // A rate of zero is replaced with 100, so DownloadBytesPerSecond is never zero.
        if (downloadBytesPerSecond == 0) {
            downloadBytesPerSecond = 100;
        }
        this.tier = theTier;
    }
    
    /// <summary>Gets the Bucket to restore the data from.</summary>
    ///
    /// <retval>The Bucket to restore the data from.</retval>
    public Bucket Bucket {
        get { return bucket; }
    }
    
    public BlobKey CommitBlobKey {
        get { return commitBlobKey; }
    }
    
    public BlobKey TreeBlobKey {
        get { return treeBlobKey; }
    }
    
    /// <summary>Gets the path to restore.</summary>
    ///
    /// <retval>The path to restore.</retval>
    public string NodeName {
        get { return nodeName; }
    }
    
    /// <summary>Gets the destination path where the restored data is
    /// deposited.</summary>
    ///
    /// <retval>The path where the restored data is deposited.</retval>
    public string DestinationPath {
        get { return destinationPath; }
    }

    public ulong DownloadBytesPerSecond {
        get { return downloadBytesPerSecond; }
    }
    
    public GlacierRetrievalTier Tier {
        get { return tier; }
    }
    }
}
