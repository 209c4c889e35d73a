/*
 * Windows service that syncs venues to HostelWorld every five minutes. OnStart creates a timer
 * whose ticks run Timer_Elapsed. Each tick loads the venues that have a room type with a
 * HostelWorld hotel code set and starts one worker thread per venue, skipping a venue whose
 * previous thread is still alive. Each worker uploads rates, then availability, through
 * HostelWorld and marks the data as sent only when an upload reports success. Errors are written
 * to the HostelWorld log rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using SPMS2CRS;

namespace WEB2APIHostelWorldSend {
    public partial class WEB2APIHostelWorldSend : ServiceBase {
        /// <summary>
        /// Set while a tick is starting threads, so an overlapping tick returns at once. It is
        /// cleared in finally, so it covers only the starting of threads, not the upload work they
        /// do.
        /// </summary>
        static bool mBusy = false;
        /// <summary>
        /// Each venue's last worker thread; a tick starts no new one for a venue while it is alive.
        /// </summary>
        static Dictionary<int, Thread> mThreads = new Dictionary<int, Thread>();
        public WEB2APIHostelWorldSend() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            SdlDB.APIWriteLog(-1, new Exception("Service Started (HostelWorld Send)"), SdlDB.LogType.HostelWorld);

            System.Timers.Timer vTimer = new System.Timers.Timer();
            vTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            vTimer.Interval = 300 * 1000; //run interval each 5 minutes
            vTimer.Enabled = true;
            vTimer.Start();
        }

        protected override void OnStop() {
            SdlDB.APIWriteLog(-1, new Exception("Service Stopped (HostelWorld Send)"), SdlDB.LogType.HostelWorld);
        }

        /// <summary>
        /// Runs on a thread-pool thread on each tick. It starts a thread for each venue whose last one has ended, and each
        /// thread sends rates and then availability.
        /// </summary>
        void Timer_Elapsed(object sender, ElapsedEventArgs e) {
            try {
                if (mBusy) return;
                mBusy = true;

                // Selects venues with at least one room type whose HostelWorld hotel code is
                // neither null nor '?'.
                string vCondition = "WHERE VenueID IN (SELECT VenueID FROM SdRoomTypes (NOLOCK) WHERE HostelWorldHotelcode IS NOT NULL AND HostelWorldHotelcode <> '?')";
                List<SdlVenues.APIVenue> vAPIVenues = SdlVenues.loadAPIVenues(vCondition);
                if (vAPIVenues != null) {
                    foreach (SdlVenues.APIVenue vAPIVenue in vAPIVenues) {
                        try {
                            Thread vLast;
                            // A venue whose thread from an earlier tick is still running is
                            // skipped for this tick.
                            if (mThreads.TryGetValue(vAPIVenue.VenueID, out vLast) && vLast.IsAlive) continue;
                            ThreadStart vThreadStart = delegate() { sendHostelWorldRates(vAPIVenue); };
                            Thread vThread = new Thread(vThreadStart);
                            // The entry is replaced before the thread starts, so the dictionary
                            // holds each venue's latest thread.
                            mThreads[vAPIVenue.VenueID] = vThread;
                            vThread.Start();
                        } catch (Exception ex) {
                            // A failure for one venue is logged and the loop moves on to the next
                            // venue.
                            SdlDB.APIWriteLog(vAPIVenue.VenueID, ex, SdlDB.LogType.HostelWorld);

                        }
                    }

                }
            } catch (Exception exc) {
                SdlDB.APIWriteLog(-1, exc, SdlDB.LogType.HostelWorld);
            } finally {
                mBusy = false;
            }
        }


        private static void sendHostelWorldAvailability(SdlVenues.APIVenue venue) {
            try {
                // Taken before reservations are read, and passed to setWebUpdated2 together with
                // the unbundled list.
                DateTime vStartSyncTime = DateTime.Now;

                List<SdlReservation.availStruct> vAvailStructs = SdlReservation.getReservations2(venue.VenueID, SdlReservation.SyncType.HostelWorldApi);

                List<SdlReservation.availStruct> vBundledAvailStruct = SdlReservation.bundleReservations(vAvailStructs);
                // setWebUpdated2 is called only when there were bundles and UploadAvailability
                // returned true; an empty bundle list or any failure leaves it uncalled.
                if (vBundledAvailStruct != null && vBundledAvailStruct.Count > 0 && HostelWorld.UploadAvailability(vBundledAvailStruct, venue))
                    SdlReservation.setWebUpdated2(vAvailStructs, SdlReservation.SyncType.HostelWorldApi, venue.VenueID, vStartSyncTime);
            } catch (Exception ex) {
                SdlDB.APIWriteLog(venue.VenueID, ex, SdlDB.LogType.HostelWorld);

            }
        }

        /// <summary>
        /// Worker thread body that uploads rates and then availability. Each step has its own try,
        /// so a failure in rates still lets availability run.
        /// </summary>
        private static void sendHostelWorldRates(SdlVenues.APIVenue pVenue) {
            try {
                List<SdhRate.RateCodeInfo> vRateCodeInfo = SdhRate.getRateCodeInfos(pVenue.VenueID, SdlReservation.SyncType.HostelWorldApi);

                if (vRateCodeInfo != null && vRateCodeInfo.Count > 0) {
                    SdhRate.RateValues[] vRateValues = SdhRate.getRate(pVenue.VenueID, true, SdlReservation.SyncType.HostelWorldApi, vRateCodeInfo);

                    if (vRateValues != null && vRateValues.Length > 0) {
                        List<SdhRate.BundleMessage> vBundleMessages = SdhRate.bundleRatesPerRateCode(vRateValues, SdlReservation.SyncType.HostelWorldApi);

                        // setRateUpdated receives the original rate values, and is called only
                        // when UploadRate succeeded for every rate code.
                        if (vBundleMessages != null && vBundleMessages.Count > 0 && HostelWorld.UploadRate(vBundleMessages, pVenue, vRateCodeInfo))
                            SdhRate.setRateUpdated(vRateValues, pVenue.VenueID, SdlReservation.SyncType.HostelWorldApi);
                    }
                }
            } catch (Exception ex) {
                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.HostelWorld);
            }

            try {
                sendHostelWorldAvailability(pVenue);
            } catch (Exception ex) {
                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.HostelWorld);
            }

            try {
                Thread.CurrentThread.Abort();
            } catch (ThreadAbortException) {
            } catch (Exception ex) {
                SdlDB.APIWriteLog(pVenue.VenueID, ex, SdlDB.LogType.HostelWorld);
            }

        }
    }
}
