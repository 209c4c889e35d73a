-- Tables that the HostelWorld send service reads and writes. Plain T-SQL that SQLite also runs.
-- WebUpdated is a bit mask of channels: 512 (SyncType.HostelWorldApi) is set once HostelWorld has the row.
CREATE TABLE SdVenues (VenueID int PRIMARY KEY, HostelWorldUserName varchar(100), HostelWorldPassword varchar(100));
CREATE TABLE SdRoomTypes (ProductTypeID int PRIMARY KEY, VenueID int NOT NULL, Rooms int NOT NULL, MaxPax int NOT NULL,
    HostelWorldHotelcode varchar(50), HostelWorldRoomcode varchar(50));
-- The row of VenueID -1 holds what is the same for all venues, such as the API's ServiceURL.
CREATE TABLE SdChannels (VenueID int NOT NULL, SyncType int NOT NULL, ServiceURL varchar(255), CurrencyCode varchar(3));
CREATE TABLE SdRateCodes (VenueID int NOT NULL, ProductTypeID int NOT NULL, RateNameID int NOT NULL, SyncType int NOT NULL, RateCode varchar(50));
-- RateType: 0 room only (Unit is sent), 1 room and breakfast (Adultpp is sent).
CREATE TABLE SdRates (VenueID int NOT NULL, ProductTypeID int NOT NULL, RateNameID int NOT NULL, RateDate datetime NOT NULL,
    RateType int NOT NULL, Unit decimal(18, 2) NOT NULL, Adultpp decimal(18, 2) NOT NULL, WebUpdated int NOT NULL DEFAULT 0);
CREATE TABLE SdReservations (ReservationID int PRIMARY KEY, VenueID int NOT NULL, ProductTypeID int NOT NULL, Arrival datetime NOT NULL,
    Departure datetime NOT NULL, Rooms int NOT NULL, Cancelled bit NOT NULL DEFAULT 0, Changed datetime NOT NULL, WebUpdated int NOT NULL DEFAULT 0);
CREATE TABLE SdAPILog (VenueID int NOT NULL, LogType int NOT NULL, LogDate datetime NOT NULL, Message text);
