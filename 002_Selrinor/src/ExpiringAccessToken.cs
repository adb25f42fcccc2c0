/*
 * Immutable pair of an access token string and the time it expires, exposed through read-only
 * properties.
 */
using System;

namespace Selrinor {
    public class ExpiringAccessToken {
        DateTime expirationDateUtc;
        string accessToken;
    
        
        /// <summary>
        /// Stores theDate as given; nothing here converts it to UTC or validates it.
        /// </summary>
        public ExpiringAccessToken(string theAccessToken, DateTime theDate) {
            expirationDateUtc = theDate;
            accessToken = theAccessToken;
        }
        #region properties
        public DateTime ExpirationDateUtc {
            get { return expirationDateUtc; }
        }
        public string AccessToken {
            get { return accessToken; }
        }
        #endregion
    }
}
