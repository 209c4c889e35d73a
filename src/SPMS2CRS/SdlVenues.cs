using System;
using System.Collections.Generic;

namespace SPMS2CRS {
    public class SdlVenues {

        public class APIVenue {
            public int VenueID;
            public string HostelWorldUserName;
            public string HostelWorldPassword;
        }

        /// <summary>
        /// Loads the venues that pCondition, the rest of the statement after FROM SdVenues, selects.
        /// </summary>
        public static List<APIVenue> loadAPIVenues(string pCondition) {
            return SdlDB.Select("SELECT VenueID, HostelWorldUserName, HostelWorldPassword FROM SdVenues (NOLOCK) " + pCondition, vReader => new APIVenue {
                VenueID = Convert.ToInt32(vReader["VenueID"]),
                HostelWorldUserName = Convert.ToString(vReader["HostelWorldUserName"]),
                HostelWorldPassword = Convert.ToString(vReader["HostelWorldPassword"])
            });
        }

        public static string GetServiceURL(int pVenueID, SdlReservation.SyncType pSyncType) {
            return getChannelValue("ServiceURL", pVenueID, pSyncType);
        }

        public static string GetCurrencyCode(int pVenueID, SdlReservation.SyncType pSyncType) {
            return getChannelValue("CurrencyCode", pVenueID, pSyncType);
        }

        /// <summary>
        /// Reads one column of the venue's SdChannels row for the channel, or of the row of VenueID -1,
        /// which holds what is the same for all venues, when the venue has none.
        /// </summary>
        private static string getChannelValue(string pColumn, int pVenueID, SdlReservation.SyncType pSyncType) {
            List<string> vValues = SdlDB.Select("SELECT " + pColumn + " FROM SdChannels (NOLOCK) WHERE VenueID IN (@VenueID, -1) AND SyncType = @SyncType ORDER BY VenueID DESC",
                vReader => Convert.ToString(vReader[pColumn]), "@VenueID", pVenueID, "@SyncType", (int)pSyncType);
            return vValues.Count > 0 ? vValues[0] : string.Empty;
        }
    }
}
