/*
 * Pushes a venue's availability and rates to the HostelWorld API as XML sent by HTTP POST.
 * UploadAvailability and UploadRate each map product types to room and hotel codes from
 * SdlRoomType.GetRoomInfos. Each builds one XML request per room type from bundled messages and
 * hands it to doWebRequest, which picks the setbeds or setrates endpoint, signs the URL and posts
 * the body. A product type without usable codes, an empty response or a response containing
 * "error" records a failure, and each upload method returns true only when no failure was
 * recorded. doWebRequest calls OverrideValidation before every post, which changes
 * ServicePointManager settings for the whole process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using SPMS2CRS;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml.Serialization;
using System.Globalization;

namespace WEB2APIHostelWorldSend {
    /// <summary>
    /// Certificate policy that accepts a server certificate only when certificateProblem is zero,
    /// meaning no problem was reported.
    /// </summary>
    public class CustomCertificatePolicy : ICertificatePolicy {

        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem) {
            return certificateProblem == 0;
        }
    }

    public class HostelWorld {

        /// <summary>
        /// Chooses the endpoint in doWebRequest: Availability posts to setbeds and Rates posts to
        /// setrates.
        /// </summary>
        private enum RequestType {
            Rates, Availability
        }

        #region Send methods

        /// <summary>
        /// Sends one setbeds request per distinct product type in pBundles. It returns true only if
        /// every product type was found with usable codes and every request it sent got a response
        /// without "error". A product type whose bundled message list is empty sends nothing and
        /// does not count as a failure.
        /// </summary>
        public static bool UploadAvailability(List<SdlReservation.availStruct> pBundles, SdlVenues.APIVenue pVenue) {

            List<SdlRoomType.RoomInfo> vRoomTypeInfo = null;

            // With exactly one bundle, only that product type's room infos are loaded; otherwise
            // all of the venue's room infos are loaded and searched for each bundle.
            if (pBundles.Count == 1)
                vRoomTypeInfo = SdlRoomType.GetRoomInfos(SdlReservation.SyncType.HostelWorldApi, pVenue.VenueID, pBundles[0].ProductTypeID);
            else
                vRoomTypeInfo = SdlRoomType.GetRoomInfos(SdlReservation.SyncType.HostelWorldApi, pVenue.VenueID);

            // If the venue has no room mapping at all, the whole upload fails before any request
            // is sent.
            if (vRoomTypeInfo == null || vRoomTypeInfo.Count <= 0) return false;

            List<bool> vErrorStatus = new List<bool>();
            List<int> vPassedProducts = new List<int>();

            foreach (var vBundle in pBundles) {
                // Only the first bundle of each product type is processed; later bundles with the
                // same ProductTypeID are skipped without error.
                if (!vPassedProducts.Contains(vBundle.ProductTypeID)) {
                    vPassedProducts.Add(vBundle.ProductTypeID);

                    SdlRoomType.RoomInfo vRoomInfo = new SdlRoomType.RoomInfo();
                    bool vProductTypeIDExists = false;

                    if (vRoomTypeInfo != null && vRoomTypeInfo.Count > 0) {
                        // The first room info with a matching ProductTypeID wins, and its
                        // RoomCode, HotelCode and MaxPax are copied.
                        for (int i = 0; i < vRoomTypeInfo.Count; i++) {
                            if (vRoomTypeInfo[i].ProductTypeID == vBundle.ProductTypeID) {
                                vRoomInfo.RoomCode = vRoomTypeInfo[i].RoomCode;
                                vRoomInfo.HotelCode = vRoomTypeInfo[i].HotelCode;
                                vRoomInfo.MaxPax = vRoomTypeInfo[i].MaxPax;
                                vProductTypeIDExists = true;

                                break;
                            }
                        }
                    }
                    // Each of these records a failure and skips the product type: no match, a room
                    // or hotel code that is empty or "?", or a MaxPax of zero or less. MaxPax must
                    // be positive because it scales the bed count.
                    if (!vProductTypeIDExists) {
                        vErrorStatus.Add(true);
                        continue;
                    } else if (string.IsNullOrEmpty(vRoomInfo.RoomCode) || vRoomInfo.RoomCode.Trim() == "?" || string.IsNullOrEmpty(vRoomInfo.HotelCode) || vRoomInfo.HotelCode.Trim() == "?" || vRoomInfo.MaxPax <= 0) {
                        vErrorStatus.Add(true);
                        continue;
                    }

                    List<SdlReservation.BundleMessage> vMessages = SdlReservation.bundleAvailability(vBundle, SdlReservation.SyncType.HostelWorldApi, 0);
                    if (vMessages.Count != 0) {

                        StringBuilder vAvail = new StringBuilder();
                        vAvail.Append("<request><availability><roomtype roomtypeid=\"" + vRoomInfo.RoomCode + "\">");

                        foreach (var vMessage in vMessages) {
                            // Each message becomes one beds element for its date range, and the
                            // count is rooms times MaxPax. For example, a TypeCount of 3 with
                            // MaxPax 4 sends 12 beds. Dates are written as yyyy-MM-dd from the
                            // Date part only.
                            vAvail.Append("<beds start=\"" + vMessage.StartDate.Date.ToString("yyyy-MM-dd") + "\" end=\"" + vMessage.EndDate.Date.ToString("yyyy-MM-dd") + "\">" + (vMessage.TypeCount * vRoomInfo.MaxPax).ToString() + "</beds>");
                        }

                        vAvail.Append("</roomtype></availability></request>");

                        // The matched room type's own HotelCode sets the endpoint path, so product
                        // types of one venue can post to different hotel codes.
                        var vAvailRS = doWebRequest(pVenue, vAvail.ToString(), vRoomInfo.HotelCode, RequestType.Availability);

                        // An empty response means doWebRequest caught an exception or the server
                        // returned no body. A body containing the text "error" anywhere also
                        // counts as a failure.
                        if (string.IsNullOrEmpty(vAvailRS)) vErrorStatus.Add(true);
                        if (string.IsNullOrEmpty(vAvailRS) || vAvailRS.Contains("error")) vErrorStatus.Add(true);
                    }
                }
            }

            // Any recorded failure makes the result false; sendHostelWorldAvailability calls
            // setWebUpdated2 only on true.
            return vErrorStatus.Count == 0;
        }

        /// <summary>
        /// Sends one setrates request for each pair of rate code info and bundle that share
        /// ProductTypeID and RateNameID, and returns true only when no pair failed. A rate code
        /// info with an empty RateCode is a failure on its own, and a bundle matching no rate code
        /// info is never sent.
        /// </summary>
        public static bool UploadRate(List<SdhRate.BundleMessage> pBundle, SdlVenues.APIVenue pVenue, List<SdhRate.RateCodeInfo> pRateCodeInfos) {

            List<SdlRoomType.RoomInfo> vRoomTypeInfo = SdlRoomType.GetRoomInfos(SdlReservation.SyncType.HostelWorldApi, pVenue.VenueID);

            if (vRoomTypeInfo == null || vRoomTypeInfo.Count <= 0) return false;

            List<bool> vErrorStatus = new List<bool>();

            foreach (var vRateCodeInfo in pRateCodeInfos) {
                if (string.IsNullOrEmpty(vRateCodeInfo.RateCode)) {
                    vErrorStatus.Add(true);
                    continue;
                }

                foreach (var vBundle in pBundle) {
                    if (vBundle.ProductTypeID != vRateCodeInfo.ProductTypeID || vBundle.RateNameID != vRateCodeInfo.RateNameID) continue;

                    SdlRoomType.RoomInfo vRoomInfo = new SdlRoomType.RoomInfo();
                    bool vProductTypeIDExists = false;

                    if (vRoomTypeInfo.Count > 0) {
                        for (int i = 0; i < vRoomTypeInfo.Count; i++) {
                            // Only RoomCode and HotelCode are copied here; MaxPax plays no part in
                            // rates.
                            if (vRoomTypeInfo[i].ProductTypeID == vRateCodeInfo.ProductTypeID) {
                                vRoomInfo.RoomCode = vRoomTypeInfo[i].RoomCode;
                                vRoomInfo.HotelCode = vRoomTypeInfo[i].HotelCode;
                                vProductTypeIDExists = true;
                                break;
                            }
                        }
                    }
                    // A missing mapping, or a room or hotel code that is empty or "?", records a
                    // failure and moves on to the next bundle.
                    if (!vProductTypeIDExists) {
                        vErrorStatus.Add(true);
                        continue;
                    } else if (string.IsNullOrEmpty(vRoomInfo.RoomCode) || vRoomInfo.RoomCode.Trim() == "?" || string.IsNullOrEmpty(vRoomInfo.HotelCode) || vRoomInfo.HotelCode.Trim() == "?") {
                        vErrorStatus.Add(true);
                        continue;
                    }

                    StringBuilder vContent = new StringBuilder();
                    // The currency is looked up by venue and written as the currency attribute of
                    // rates; it is read again for every bundle.
                    string vCurrencyCode = SdlVenues.GetCurrencyCode(pVenue.VenueID, SdlReservation.SyncType.HostelWorldApi);

                    List<SdhRate.BundleMessage> vMessages = SdhRate.bundleRates(vBundle, SdlReservation.SyncType.HostelWorldApi, true);

                    // With no bundled messages there is nothing to send for this bundle, and it
                    // does not count as a failure.
                    if (vMessages.Count == 0) continue;

                    vContent.Append("<request>");
                    vContent.Append("<rates currency=\"" + vCurrencyCode + "\">");
                    vContent.Append("<roomtype id=\"" + vRoomInfo.RoomCode + "\">");
                    int vCounter = 0;

                    for (int i = 0; i < vMessages.Count; i++) {
                        if (string.IsNullOrEmpty(vRateCodeInfo.RateCode)) {
                            continue;
                        }

                        // Each week-day group of a message becomes its own rate element. For
                        // example, one date range with a weekday price and a weekend price yields
                        // two elements with the same start and end.
                        for (int j = 0; j < vMessages[i].WeekDayRates.Count; j++) {
                            vContent.Append("<rate rateplanid=\"" + vRateCodeInfo.RateCode);
                            vContent.Append("\"");

                            vContent.Append(" start=\"" + vMessages[i].StartDate.Date.ToString("yyyy-MM-dd") + "\" end=\"" + vMessages[i].EndDate.Date.ToString("yyyy-MM-dd") + "\"");

                            vContent.Append(" days=\"");
                            List<int> vDays = new List<int>();
                            // Days are numbered Monday 1 to Sunday 7. DayOfWeek gives Monday 1
                            // through Saturday 6 and Sunday 0, so Sunday is remapped to 7. For
                            // example, Sunday, Monday and Friday become 7, 1, 5 and after sorting
                            // are written as days="1,5,7".
                            for (int x = 0; x < vMessages[i].WeekDayRates[j].DayOfWeeks.Count; x++) {
                                if (vMessages[i].WeekDayRates[j].DayOfWeeks[x] == DayOfWeek.Sunday) {
                                    vDays.Add(7);
                                } else {
                                    vDays.Add((int)vMessages[i].WeekDayRates[j].DayOfWeeks[x]);
                                }
                            }
                            vDays.Sort();

                            for (int x = 0; x < vDays.Count; x++) {
                                if (x > 0) vContent.Append(",");
                                vContent.Append(vDays[x].ToString("d"));
                            }
                            vContent.Append("\">");

                            // Room-only rates send Unit and room-and-breakfast rates send Adultpp;
                            // any other rate type writes no price. vCounter counts the prices
                            // actually written.
                            switch (vMessages[i].RateType) {
                                case SdhRate.RateType.RoomOnly:
                                    if (vMessages[i].WeekDayRates[j].Unit != 0) {
                                        // Two decimals are written, so 45.5 becomes 45.50, always
                                        // with a point as the decimal separator.
                                        vContent.Append(vMessages[i].WeekDayRates[j].Unit.ToString("0.00", CultureInfo.InvariantCulture));
                                        vCounter++;
                                    }
                                    break;
                                case SdhRate.RateType.RoomAndBreakfast:
                                    if (vMessages[i].WeekDayRates[j].Adultpp > 0) {
                                        vContent.Append(vMessages[i].WeekDayRates[j].Adultpp.ToString("0.00", CultureInfo.InvariantCulture));
                                        vCounter++;
                                    }
                                    break;
                            }

                            vContent.Append("</rate>");
                        }
                    }

                    // If not one price was written, the request is not sent and the bundle counts
                    // as a failure.
                    if (vCounter == 0) {
                        vErrorStatus.Add(true);
                        continue;
                    }

                    vContent.Append("</roomtype></rates>");
                    vContent.Append("</request>");

                    // As with availability, the hotel code of the matched room type sets the
                    // endpoint path.
                    var vRateRS = doWebRequest(pVenue, vContent.ToString(), vRoomInfo.HotelCode, RequestType.Rates);

                    if (string.IsNullOrEmpty(vRateRS) || vRateRS.Contains("error")) vErrorStatus.Add(true);
                }
            }

            return vErrorStatus.Count == 0;
        }
        #endregion

        /// <summary>
        /// Posts an XML body to the availability or rates endpoint and returns the response text.
        /// Every exception is caught and logged here, so the result is an empty string whenever one
        /// occurs. Both the request and the response are written to the HostelWorld log.
        /// </summary>
        private static string doWebRequest(SdlVenues.APIVenue pVenue, string data, string pHotelCode, RequestType pRequestType) {

            var response = string.Empty;
            HttpWebRequest request = null;
            try {

                // The XML declaration is added here, so callers pass only the request element.
                data = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + data;

                SdlDB.WriteLog(data, pVenue.VenueID, SdlDB.LogType.HostelWorld);

                string vURL = string.Empty;

                if (pRequestType == RequestType.Availability) {
                    // The base URL is read with venue -1, so all venues share it. consumer_key is
                    // the venue user name, and consumer_signature comes from
                    // RateRule.getHostelWorldSignature over the trimmed user name and password.
                    // Every space in the finished URL is removed, including any inside the user
                    // name in consumer_key.
                    vURL = (SdlVenues.GetServiceURL(-1, SdlReservation.SyncType.HostelWorldApi) + "/setbeds/" + pHotelCode + ".xml?consumer_key=" + pVenue.HostelWorldUserName + "&consumer_signature=" + RateRule.getHostelWorldSignature(pVenue.HostelWorldUserName.Trim(), pVenue.HostelWorldPassword.Trim())).Replace(" ", string.Empty);
                } else if (pRequestType == RequestType.Rates) {
                    vURL = (SdlVenues.GetServiceURL(-1, SdlReservation.SyncType.HostelWorldApi) + "/setrates/" + pHotelCode + ".xml?consumer_key=" + pVenue.HostelWorldUserName + "&consumer_signature=" + RateRule.getHostelWorldSignature(pVenue.HostelWorldUserName.Trim(), pVenue.HostelWorldPassword.Trim())).Replace(" ", string.Empty);
                }

                request = (HttpWebRequest)WebRequest.Create(vURL);
                // Validation settings are global and must be in place before GetRequestStream,
                // which opens the connection.
                OverrideValidation();
                request.KeepAlive = false;
                // HTTP 1.0 without keep-alive gives each post its own connection.
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = "POST";
                request.ContentType = "text/xml";

                // ContentLength must be the UTF-8 byte count, not the string length, because
                // non-ASCII characters take more than one byte.
                byte[] vData = UTF8Encoding.UTF8.GetBytes(data);
                request.ContentLength = vData.Length;
                using (var stream = request.GetRequestStream()) {
                    stream.Write(vData, 0, vData.Length);
                }

                using (HttpWebResponse oHttpWebResponse = (HttpWebResponse)request.GetResponse()) {
                    using (Stream oResStream = oHttpWebResponse.GetResponseStream()) {
                        using (StreamReader oStreamReader = new StreamReader(oResStream)) {
                            response = oStreamReader.ReadToEnd();
                        }
                    }
                }

                SdlDB.WriteLog(response, pVenue.VenueID, SdlDB.LogType.HostelWorld);
            } catch (WebException exWeb) {
                SdlDB.APIWriteLog(pVenue.VenueID, exWeb, SdlDB.LogType.HostelWorld);
                // For "Not Implemented" errors the method, URL and content type are also logged.
                // GetLeftPart(UriPartial.Path) drops the query, so the consumer key and signature
                // stay out of this entry.
                if (exWeb.Message.Contains("Not Implemented") && request != null) {
                    SdlDB.WriteLog("Web Method : " + request.Method + "\n URL : " + request.RequestUri.GetLeftPart(UriPartial.Path) + "\n Content Type : " + request.ContentType + "\n" + exWeb.ToString(), pVenue.VenueID, SdlDB.LogType.HostelWorld);
                }
            } catch (Exception ex) {
                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.HostelWorld);
                if (ex.Message.Contains("Not Implemented") && request != null) {
                    SdlDB.WriteLog("Web Method : " + request.Method + "\n URL : " + request.RequestUri.GetLeftPart(UriPartial.Path) + "\n Content Type : " + request.ContentType + "\n" + ex.ToString(), pVenue.VenueID, SdlDB.LogType.HostelWorld);
                }
            }
            // The response stays empty after any exception, and both upload methods treat that as
            // a failure.
            return response;
        }

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors reports no error.
        /// </summary>
        private static bool OnValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sets process-wide ServicePointManager state: the certificate callback above, TLS 1.2 as
        /// the only protocol, and Expect100Continue. These settings affect every later web request
        /// in the process, not only HostelWorld ones.
        /// </summary>
        public static void OverrideValidation() {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(OnValidateCertificate);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;
        }




    }
}
