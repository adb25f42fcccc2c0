/*
 * Runs one backup pass for a target. For AWS S3 endpoints, Commit first brings the bucket's
 * lifecycle rules in line with the settings: a glacier/ prefix tiered to GLACIER, and the
 * per-computer prefix tiered to STANDARD_IA after 30 days when UseS3IA is on. It then waits while
 * the delegate reports a pause, and hands off to FileScanner.BackUp. Enforce and
 * RemoveUnreferencedObjects each build a BudgetEnforcer, run it, and dispose it. Every public
 * method reports failure by returning false with the ref FError set. The delegate is held weakly
 * and cast back on each use.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
    public class Committer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// ID written into the glacier lifecycle rule that Commit adds. Existing rules are matched
        /// by prefix, not by this ID, so a rule with another ID under glacier/ blocks the add.
        /// </summary>
        private const string S3GLACIER_LIFECYCLE_POLICY_ID = "Arq S3Glacier Lifecycle Policy DO NOT MODIFY";
        private const int S3_WAIT_MILLISECONDS = 10000;
        private const UInt64 MAX_TRANSFER_BETWEEN_COMMITS = 1000000000UL; // 1,000,000,000
        private const double MAX_SECONDS_BETWEEN_COMMITS = 900; // 15 minutes

        private BackupParamSet bps;
        /// <summary>
        /// Each use casts Target back to FileScannerDelegate. Whoever owns the delegate must keep
        /// it alive as long as this Committer is used.
        /// </summary>
        private WeakReference fsd;		// weak to avoid reference counting cycle

        public Committer(BackupParamSet theBPS, FileScannerDelegate theFSD)
        {
            this.bps = theBPS;
            this.fsd = new WeakReference(theFSD);
        }

        public string GetErrorDomain()
        {
            return "CommitterErrorDomain";
        }

        /// <summary>
        /// Returns true once FileScanner.BackUp has run, even if the backup hit errors. BackUp
        /// reports its errors through the delegate, not through this return value.
        /// </summary>
        public bool Commit(ref FError error)
        {
            // get or set lifecycle configuration (to optimize storage costs) for aws s3
            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithS3Endpoint(bps.Target.Endpoint);
            // A null region means the endpoint is not AWS S3, and the whole lifecycle step is
            // skipped.
            if (awsRegion != null)
            {
                // this is an AWS bucket
                string secret = bps.Target.GetSecret(ref error);
                if (secret == null)
                {
                    return false;
                }
                S3AuthorizationProvider sap = S3AuthorizationProviderFactory.GetProvider(bps.Target.Endpoint, bps.Target.Endpoint.UserInfo, secret, bps.Target.AWSRequestSignatureVersion, awsRegion.RegionName);
                // The service URI keeps only scheme, host and port. The endpoint's path is used
                // below, and its last component is taken as the bucket name.
                Uri s3Endpoint = new Uri(bps.Target.Endpoint.Scheme + "://" + bps.Target.Endpoint.Host + ":" + bps.Target.Endpoint.Port);
                S3Service s3 = new S3Service(sap, s3Endpoint);
                string bucketName = Strings.GetLastPathComponent(Uris.GetPath(bps.Target.Endpoint));
                FError lifecycleGetError = null;
                LifecycleConfiguration lifecycleConfig = s3.GetLifecycleConfiguration(bucketName, (FileScannerDelegate)(fsd.Target), ref lifecycleGetError);
                // Code -2 from the get is treated as "no lifecycle configuration yet", and the
                // code continues with an empty one. Any other failure aborts the commit. This
                // assumes lifecycleGetError is set whenever the config is null.
                if (lifecycleConfig == null && lifecycleGetError.Code != -2)
                {
                    error = lifecycleGetError;
                    return false;
                }

                bool modified = false;
                // When a configuration exists it is edited in place, so the rules already in it
                // are kept and sent back unchanged.
                LifecycleConfiguration newConfig = lifecycleConfig == null ? new LifecycleConfiguration() : lifecycleConfig;

                // ensure the glacier "folder" is always tiered to Amazon Glacier ("As archive" storage class)
                if (newConfig.GetRuleWithPrefix("glacier/") == null && awsRegion.SupportsGlacier)
                {
                    LifecycleTransition glacierTransition = new LifecycleTransition("GLACIER", 0);
                    List<LifecycleTransition> glacierTransitions = new List<LifecycleTransition>();
                    glacierTransitions.Add(glacierTransition);
                    LifecycleRule glacierRule = new LifecycleRule(S3GLACIER_LIFECYCLE_POLICY_ID, "glacier/", "Enabled", glacierTransitions);
                    newConfig.AddRule(glacierRule);
                    modified = true;
                }

                // add or remove the S3 Infrequent Access lifecycle rule
                string infrequentAccessFolderPrefix = bps.ComputerUUID + "/";
                LifecycleRule iaRule = newConfig.GetRuleWithPrefix(infrequentAccessFolderPrefix);
                // Adds the IA rule when the setting is on and no rule exists for the prefix. When
                // the setting is off, any rule with this prefix is removed, whatever its ID.
                if (bps.Target.UseS3IA && iaRule == null)
                {
                    string ruleID = "Arq IA Lifecycle DO NOT MODIFY " + bps.ComputerUUID;
                    LifecycleTransition iaTransition = new LifecycleTransition("STANDARD_IA", 30);
                    List<LifecycleTransition> iaTransitions = new List<LifecycleTransition>();
                    iaTransitions.Add(iaTransition);
                    LifecycleRule newIARule = new LifecycleRule(ruleID, infrequentAccessFolderPrefix, "Enabled", iaTransitions);
                    newConfig.AddRule(newIARule);
                    modified = true;
                }
                else if (!bps.Target.UseS3IA && iaRule != null)
                {
                    newConfig.RemoveRule(iaRule);
                    modified = true;
                }

                // Nothing is sent to S3 unless a rule was added or removed.
                if (modified)
                {
                    // An empty rule set is deleted instead of put. The delete runs only if a
                    // configuration existed before; a bucket that had none needs no call.
                    if (newConfig.RuleCount == 0)
                    {
                        // apparently we need to DELETE /?lifecycle.
                        // this function will check if the lifecycle exists and call the delete operation.
                        if (lifecycleConfig != null && !s3.RemoveLifecycleConfiguration(bucketName, (FileScannerDelegate)(fsd.Target), ref error))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (!s3.PutLifecycleConfiguration(newConfig, bucketName, (FileScannerDelegate)(fsd.Target), ref error))
                        {
                            return false;
                        }
                    }
                }
            }

            // pause, if requested
            HTTPThrottle httpThrottle = null;
            bool isPauseRequested = false;
            string pauseReason = null;
            bool pauseMessageSent = false;
            int cpuUsage = 0;
            // Polls once a second for as long as the delegate reports a pause. There is no
            // timeout: the loop ends only when the pause clears or the delegate call fails. The
            // status message goes out once per Commit call.
            while (true)
            {
                if (!((FileScannerDelegate)(fsd.Target)).FileScannerPauseWasRequested(ref isPauseRequested, ref pauseReason, ref cpuUsage, ref error))
                {
                    return false;
                }
                if (!isPauseRequested)
                {
                    break;
                }
                if (!pauseMessageSent)
                {
                    log.Info("paused: " + pauseReason);
                    if (!((FileScannerDelegate)(fsd.Target)).FileScannerStatusDidChange(pauseReason, null, 0, false, 0, 0, ref httpThrottle, ref error))
                    {
                        return false;
                    }
                    pauseMessageSent = true;
                }
                System.Threading.Thread.Sleep(1000);
            }

            // FileScanner stores the delegate weakly as well, so it relies on the same owner
            // keeping it alive.
            FileScanner fileScanner = new FileScanner(bps.Target, bps.ComputerUUID, ((FileScannerDelegate)(fsd.Target)),
                bps.SaveUploadItemsToLog, bps.ThinBackups);

            fileScanner.BackUp();

            return true;
        }

        /// <summary>
        /// Wraps the delegate in a mux with thread count 1 and runs the enforcer with the target's
        /// budget setting. The using block disposes the enforcer on both success and failure. The
        /// trailing newline is written to the log only after a successful run.
        /// </summary>
        public bool Enforce(ref FError error)
        {
            // just do the budget check (and if over then enforce the budget)
            FileScannerDelegateMux fsdm = new FileScannerDelegateMux(((FileScannerDelegate)(fsd.Target)), 1);
            BudgetEnforcer enforcer = BudgetEnforcer.NewBudgetEnforcer(bps, bps.Target.BudgetEnabled, fsdm, ref error);
            if (enforcer == null)
            {
                return false;
            }
            using (enforcer)
            {
                if (!enforcer.Go(ref error))
                {
                    return false;
                }
            }

            fsdm.FileScannerDelegateAddToLog("\n");

            return true;
        }

        /// <summary>
        /// Same steps as Enforce, but budget enforcement is off, so only cleanup runs. The raw
        /// delegate is passed instead of a mux, and nothing is added to the log.
        /// </summary>
        public bool RemoveUnreferencedObjects(ref FError error)
        {
            // just do the cleanup
            BudgetEnforcer enforcer = BudgetEnforcer.NewBudgetEnforcer(bps, false, ((FileScannerDelegate)(fsd.Target)), ref error);
            if (enforcer == null)
            {
                return false;
            }
            using (enforcer)
            {
                if (!enforcer.Go(ref error))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Buckets that are not S3 are skipped. Processing stops at the first bucket whose repo
        /// cannot be opened or whose packs fail to consolidate, and buckets already processed stay
        /// consolidated.
        /// </summary>
        private bool RewritePacksForBuckets(List<Bucket> theBuckets, ref FError error)
        {
            foreach (Bucket bucket in theBuckets)
            {
                // we only consolidate packs for S3 buckets
                if (bucket.BucketStorageType == Bucket.StorageType.S3)
                {
                    using (Repo repo = Repo.NewRepo(bucket, (FileScannerDelegate)(fsd.Target), null, null, ref error))
                    {
                        if (repo == null)
                        {
                            return false;
                        }
                        if (!repo.ConsolidatePacks(ref error))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
