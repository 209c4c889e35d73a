using System;
using System.Collections.Generic;
using System.Linq;

namespace SPMS2CRS {
    public class SdlReservation {

        /// <summary>
        /// A channel's bit in the WebUpdated masks of SdRates and SdReservations.
        /// </summary>
        public enum SyncType {
            HostelWorldApi = 512
        }

        /// <summary>
        /// A reservation's product and stay, Arrival to Departure; bundled, the span of several.
        /// </summary>
        public class availStruct {
            public int ReservationID;
            public int ProductTypeID;
            public DateTime StartDate;
            public DateTime EndDate;
        }

        /// <summary>
        /// TypeCount free rooms on each night from StartDate to EndDate, its last night.
        /// </summary>
        public class BundleMessage {
            public DateTime StartDate;
            public DateTime EndDate;
            public int TypeCount;
        }

        /// <summary>
        /// The venue's reservations, cancelled ones too, that the channel has not been sent yet.
        /// </summary>
        public static List<availStruct> getReservations2(int pVenueID, SyncType pSyncType) {
            return SdlDB.Select("SELECT ReservationID, ProductTypeID, Arrival, Departure FROM SdReservations (NOLOCK) WHERE VenueID = @VenueID AND (WebUpdated & @SyncType) = 0", vReader => new availStruct {
                ReservationID = Convert.ToInt32(vReader["ReservationID"]),
                ProductTypeID = Convert.ToInt32(vReader["ProductTypeID"]),
                StartDate = Convert.ToDateTime(vReader["Arrival"]).Date,
                EndDate = Convert.ToDateTime(vReader["Departure"]).Date
            }, "@VenueID", pVenueID, "@SyncType", (int)pSyncType);
        }

        /// <summary>
        /// One availStruct for each ProductTypeID, from the earliest start to the latest end.
        /// </summary>
        public static List<availStruct> bundleReservations(List<availStruct> pAvailStructs) {
            return pAvailStructs.GroupBy(vAvail => vAvail.ProductTypeID).Select(vGroup => new availStruct {
                ReservationID = vGroup.First().ReservationID,
                ProductTypeID = vGroup.Key,
                StartDate = vGroup.Min(vAvail => vAvail.StartDate),
                EndDate = vGroup.Max(vAvail => vAvail.EndDate)
            }).ToList();
        }

        /// <summary>
        /// The free rooms of the product on each night from StartDate to the night before EndDate: its
        /// Rooms less those of the reservations that are not cancelled and cover the night, less
        /// pHoldBack, never below 0. Consecutive nights with one count make one BundleMessage.
        /// </summary>
        public static List<BundleMessage> bundleAvailability(availStruct pBundle, SyncType pSyncType, int pHoldBack) {
            List<int> vRooms = SdlDB.Select("SELECT Rooms FROM SdRoomTypes (NOLOCK) WHERE ProductTypeID = @ProductTypeID",
                vReader => Convert.ToInt32(vReader["Rooms"]), "@ProductTypeID", pBundle.ProductTypeID);
            var vBooked = SdlDB.Select("SELECT Arrival, Departure, Rooms FROM SdReservations (NOLOCK) WHERE ProductTypeID = @ProductTypeID AND Cancelled = 0 AND Arrival < @EndDate AND Departure > @StartDate", vReader => new {
                Arrival = Convert.ToDateTime(vReader["Arrival"]).Date,
                Departure = Convert.ToDateTime(vReader["Departure"]).Date,
                Rooms = Convert.ToInt32(vReader["Rooms"])
            }, "@ProductTypeID", pBundle.ProductTypeID, "@StartDate", pBundle.StartDate, "@EndDate", pBundle.EndDate);

            List<BundleMessage> vMessages = new List<BundleMessage>();
            if (vRooms.Count == 0) return vMessages;

            for (DateTime vNight = pBundle.StartDate.Date; vNight < pBundle.EndDate.Date; vNight = vNight.AddDays(1)) {
                int vFree = vRooms[0] - vBooked.Where(vStay => vStay.Arrival <= vNight && vStay.Departure > vNight).Sum(vStay => vStay.Rooms) - pHoldBack;
                if (vFree < 0) vFree = 0;

                BundleMessage vLast = vMessages.LastOrDefault();
                if (vLast != null && vLast.TypeCount == vFree) vLast.EndDate = vNight;
                else vMessages.Add(new BundleMessage { StartDate = vNight, EndDate = vNight, TypeCount = vFree });
            }
            return vMessages;
        }

        /// <summary>
        /// Marks the reservations as sent to the channel, but not one that was changed after
        /// pStartSyncTime, since the channel may not have that change yet.
        /// </summary>
        public static void setWebUpdated2(List<availStruct> pAvailStructs, SyncType pSyncType, int pVenueID, DateTime pStartSyncTime) {
            foreach (availStruct vAvail in pAvailStructs) {
                SdlDB.Execute("UPDATE SdReservations SET WebUpdated = WebUpdated | @SyncType WHERE ReservationID = @ReservationID AND VenueID = @VenueID AND Changed <= @StartSyncTime",
                    "@SyncType", (int)pSyncType, "@ReservationID", vAvail.ReservationID, "@VenueID", pVenueID, "@StartSyncTime", pStartSyncTime);
            }
        }
    }
}
