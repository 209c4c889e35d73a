using System;
using System.Collections.Generic;

namespace SPMS2CRS {
    public class SdlRoomType {

        private const string RoomInfoSQL = "SELECT ProductTypeID, MaxPax, HostelWorldHotelcode, HostelWorldRoomcode FROM SdRoomTypes (NOLOCK) WHERE VenueID = @VenueID";

        public class RoomInfo {
            public int ProductTypeID;
            public string RoomCode;
            public string HotelCode;
            public int MaxPax;
        }

        /// <summary>
        /// The venue's room types with the channel's hotel and room codes.
        /// </summary>
        public static List<RoomInfo> GetRoomInfos(SdlReservation.SyncType pSyncType, int pVenueID) {
            return SdlDB.Select(RoomInfoSQL, readRoomInfo, "@VenueID", pVenueID);
        }

        /// <summary>
        /// The venue's room type pProductTypeID, in a list that is empty when the venue has no such room type.
        /// </summary>
        public static List<RoomInfo> GetRoomInfos(SdlReservation.SyncType pSyncType, int pVenueID, int pProductTypeID) {
            return SdlDB.Select(RoomInfoSQL + " AND ProductTypeID = @ProductTypeID", readRoomInfo, "@VenueID", pVenueID, "@ProductTypeID", pProductTypeID);
        }

        private static RoomInfo readRoomInfo(System.Data.Common.DbDataReader pReader) {
            return new RoomInfo {
                ProductTypeID = Convert.ToInt32(pReader["ProductTypeID"]),
                MaxPax = Convert.ToInt32(pReader["MaxPax"]),
                HotelCode = Convert.ToString(pReader["HostelWorldHotelcode"]),
                RoomCode = Convert.ToString(pReader["HostelWorldRoomcode"])
            };
        }
    }
}
