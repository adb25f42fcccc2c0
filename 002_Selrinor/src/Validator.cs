/*
 * Validates the latest backup record of each folder that belongs to one computer on a target.
 * Progress goes up through a ValidatorDelegate; errors and summary lines go to a
 * FileScannerDelegate. Validate fetches the folder list, runs a BucketValidator for each folder
 * not skipped, logs a per-folder file count, and finally logs how many files are queued for
 * rescan.
 */
using System.Collections.Generic;
using log4net;

namespace Selrinor
{
    public class Validator : BucketValidatorDelegate
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        Target target;
        string computerUUID;
        FileScannerDelegate fsd;
        ValidatorDelegate vd;
        public Validator(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ValidatorDelegate theVD)
        {
            target = theTarget;
            computerUUID = theComputerUUID;
            fsd = theFSD;
            vd = theVD;
        }
        public void Validate()
        {
            FError error = null;
            // The public entry point hands any failure to the scanner delegate and returns
            // nothing, so callers learn of errors only through that delegate.
            if (!Validate(ref error))
            {
                FError error2 = null;
                fsd.FileScannerErrorWasAdded(error, null, ref error2);
            }
        }

        bool Validate(ref FError error)
        {
            vd.ValidatorStatusDidChange("Validating latest backup record");
            List<Bucket> buckets = BucketFactory.SharedFactory.GetBuckets(target, computerUUID, fsd, ref error);
            // A null list means the lookup failed with error set; no folder is validated.
            if (buckets == null)
            {
                return false;
            }
            foreach (Bucket bucket in buckets)
            {
                string windowsPath = Strings.GetWindowsPath(bucket.LocalPath, ref error);
                // If the conversion fails, the raw local path is used in messages instead.
                if (windowsPath == null)
                {
                    windowsPath = bucket.LocalPath;
                }

                if (bucket.SkipDuringBackup)
                {
                    log.Info("skipping detached folder " + windowsPath);
                    continue;
                }

                BucketValidator validator = new BucketValidator(bucket, fsd, this);
                validator.Validate();
                // Pluralizes the count: 1 gives "1 file", while 0 or 7 give "0 files" and "7
                // files".
                fsd.FileScannerDelegateAddToLog("Validated " + validator.FilesProcessed + " file" + (validator.FilesProcessed == 1 ? "" : "s") + " in latest backup record of " + windowsPath + "\n");
            }

            // report the count of files in FilesToRescanDB
            FilesToRescanDB filesToRescanDB = new FilesToRescanDB(target.UUID, "validation");
            uint count = 0;
            FError filesToRescanError = null;
            // The rescan count is only logged; a failure here does not fail validation, which
            // returns true once every folder is processed.
            if (!filesToRescanDB.GetCountOfFilesToRescan(ref count, ref filesToRescanError))
            {
                log.Error("error getting count of files to rescan: " + filesToRescanError.Description);
            }
            else
            {
                log.Info("found " + count + " files to rescan");
            }

            return true;
        }

        public void BucketValidatorDidValidateFiles(uint thecount, Bucket theBucket)
        {
            string message = null;

            FError error = null;
            // The count appears in the status only above one file; 0 or 1 shows just the path.
            if (thecount > 1)
            {
                message = "Validating latest backup record of " + Strings.GetWindowsPath(theBucket.LocalPath, ref error) + " (" + thecount + " files)";
            }
            else
            {
                message = "Validating latest backup record of " + Strings.GetWindowsPath(theBucket.LocalPath, ref error);
            }
            vd.ValidatorStatusDidChange(message);
        }
    }
}
