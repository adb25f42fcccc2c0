/*
 * Declares callbacks for fetching and reporting Amazon Drive access tokens and folder IDs, each
 * call carrying the refresh token it relates to.
 */
namespace Selrinor
{
    using System;

    public interface AmazonDriveDelegate
    {
        string GetAmazonDriveAccessTokenForRefreshToken(string theRefreshToken);
        void AmazonDriveDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken, DateTime theExpirationDateUtc);
        void AmazonDriveDidFindFolderIdForPath(string theFolderId, string thePath, string theRefreshToken);
        string GetAmazonDriveFolderIdForPath(string thePath, string theRefreshToken);
    }
}
