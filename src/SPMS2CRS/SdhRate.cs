using System;
using System.Collections.Generic;
using System.Linq;

namespace SPMS2CRS {
    public class SdhRate {

        /// <summary>
        /// Stored in SdRates.RateType as 0 and 1.
        /// </summary>
        public enum RateType {
            RoomOnly, RoomAndBreakfast
        }

        public class RateCodeInfo {
            public int ProductTypeID;
            public int RateNameID;
            public string RateCode;
        }

        public class RateValues {
            public int ProductTypeID;
            public int RateNameID;
            public DateTime RateDate;
            public RateType RateType;
            public decimal Unit;
            public decimal Adultpp;
        }

        /// <summary>
        /// The prices of the weekdays in DayOfWeeks.
        /// </summary>
        public class WeekDayRates {
            public List<DayOfWeek> DayOfWeeks = new List<DayOfWeek>();
            public decimal Unit;
            public decimal Adultpp;
        }

        /// <summary>
        /// The rates of one ProductTypeID and RateNameID from StartDate to EndDate, in date order.
        /// </summary>
        public class BundleMessage {
            public int ProductTypeID;
            public int RateNameID;
            public RateType RateType;
            public DateTime StartDate;
            public DateTime EndDate;
            public List<RateValues> Values = new List<RateValues>();
            public List<WeekDayRates> WeekDayRates = new List<WeekDayRates>();
        }

        public static List<RateCodeInfo> getRateCodeInfos(int pVenueID, SdlReservation.SyncType pSyncType) {
            return SdlDB.Select("SELECT ProductTypeID, RateNameID, RateCode FROM SdRateCodes (NOLOCK) WHERE VenueID = @VenueID AND SyncType = @SyncType", vReader => new RateCodeInfo {
                ProductTypeID = Convert.ToInt32(vReader["ProductTypeID"]),
                RateNameID = Convert.ToInt32(vReader["RateNameID"]),
                RateCode = Convert.ToString(vReader["RateCode"])
            }, "@VenueID", pVenueID, "@SyncType", (int)pSyncType);
        }

        /// <summary>
        /// The venue's rates from today on for the ProductTypeID and RateNameID pairs of pRateCodeInfos;
        /// with pPendingOnly only those that the channel does not have yet.
        /// </summary>
        public static RateValues[] getRate(int pVenueID, bool pPendingOnly, SdlReservation.SyncType pSyncType, List<RateCodeInfo> pRateCodeInfos) {
            string vSQL = "SELECT ProductTypeID, RateNameID, RateDate, RateType, Unit, Adultpp FROM SdRates (NOLOCK) WHERE VenueID = @VenueID AND RateDate >= @Today";
            if (pPendingOnly) vSQL += " AND (WebUpdated & @SyncType) = 0";

            return SdlDB.Select(vSQL + " ORDER BY ProductTypeID, RateNameID, RateDate", vReader => new RateValues {
                ProductTypeID = Convert.ToInt32(vReader["ProductTypeID"]),
                RateNameID = Convert.ToInt32(vReader["RateNameID"]),
                RateDate = Convert.ToDateTime(vReader["RateDate"]),
                RateType = (RateType)Convert.ToInt32(vReader["RateType"]),
                Unit = Convert.ToDecimal(vReader["Unit"]),
                Adultpp = Convert.ToDecimal(vReader["Adultpp"])
            }, "@VenueID", pVenueID, "@Today", DateTime.Today, "@SyncType", (int)pSyncType)
                .Where(vRate => pRateCodeInfos.Exists(vInfo => vInfo.ProductTypeID == vRate.ProductTypeID && vInfo.RateNameID == vRate.RateNameID)).ToArray();
        }

        /// <summary>
        /// One BundleMessage for each ProductTypeID and RateNameID, holding its rates in date order.
        /// </summary>
        public static List<BundleMessage> bundleRatesPerRateCode(RateValues[] pRateValues, SdlReservation.SyncType pSyncType) {
            return pRateValues.OrderBy(vRate => vRate.RateDate).GroupBy(vRate => new { vRate.ProductTypeID, vRate.RateNameID }).Select(vGroup => new BundleMessage {
                ProductTypeID = vGroup.Key.ProductTypeID,
                RateNameID = vGroup.Key.RateNameID,
                RateType = vGroup.First().RateType,
                StartDate = vGroup.First().RateDate.Date,
                EndDate = vGroup.Last().RateDate.Date,
                Values = vGroup.ToList()
            }).ToList();
        }

        /// <summary>
        /// Splits pBundle into messages of consecutive dates in which each weekday has one price: a new
        /// message starts at a gap in the dates or where a weekday comes again with another price. With
        /// pGroupWeekDays the weekdays of one message with equal prices share one WeekDayRates.
        /// </summary>
        public static List<BundleMessage> bundleRates(BundleMessage pBundle, SdlReservation.SyncType pSyncType, bool pGroupWeekDays) {
            List<BundleMessage> vMessages = new List<BundleMessage>();
            BundleMessage vMessage = null;

            foreach (RateValues vRate in pBundle.Values) {
                DateTime vDate = vRate.RateDate.Date;
                if (vMessage == null || vDate != vMessage.EndDate.AddDays(1) || vMessage.Values.Exists(vOther => vOther.RateDate.DayOfWeek == vDate.DayOfWeek && (vOther.Unit != vRate.Unit || vOther.Adultpp != vRate.Adultpp))) {
                    vMessage = new BundleMessage { ProductTypeID = pBundle.ProductTypeID, RateNameID = pBundle.RateNameID, RateType = vRate.RateType, StartDate = vDate };
                    vMessages.Add(vMessage);
                }
                vMessage.EndDate = vDate;
                vMessage.Values.Add(vRate);

                WeekDayRates vWeekDayRates = vMessage.WeekDayRates.Find(vDay => vDay.DayOfWeeks.Contains(vDate.DayOfWeek));
                if (vWeekDayRates != null) continue;
                if (pGroupWeekDays) vWeekDayRates = vMessage.WeekDayRates.Find(vDay => vDay.Unit == vRate.Unit && vDay.Adultpp == vRate.Adultpp);
                if (vWeekDayRates == null) {
                    vWeekDayRates = new WeekDayRates { Unit = vRate.Unit, Adultpp = vRate.Adultpp };
                    vMessage.WeekDayRates.Add(vWeekDayRates);
                }
                vWeekDayRates.DayOfWeeks.Add(vDate.DayOfWeek);
            }
            return vMessages;
        }

        /// <summary>
        /// Marks the rates as sent to the channel.
        /// </summary>
        public static void setRateUpdated(RateValues[] pRateValues, int pVenueID, SdlReservation.SyncType pSyncType) {
            foreach (RateValues vRate in pRateValues) {
                SdlDB.Execute("UPDATE SdRates SET WebUpdated = WebUpdated | @SyncType WHERE VenueID = @VenueID AND ProductTypeID = @ProductTypeID AND RateNameID = @RateNameID AND RateDate = @RateDate",
                    "@SyncType", (int)pSyncType, "@VenueID", pVenueID, "@ProductTypeID", vRate.ProductTypeID, "@RateNameID", vRate.RateNameID, "@RateDate", vRate.RateDate);
            }
        }
    }
}
