-- CheckAml database schema (T-SQL). The tables follow DBModel's classes and the SQL in Functions;
-- AML_SrvDetails holds one row for each service instance (see getAMLServicesDetails).

CREATE TABLE [dbo].[Modules_Logs] (
    [Id] decimal(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ApplicationName] nvarchar(100) NULL,
    [FunctionName] nvarchar(200) NULL,
    [Description] nvarchar(max) NULL,
    [Date] nvarchar(20) NULL
);

CREATE TABLE [dbo].[Modules_Notifications] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [module_name] nvarchar(50) NULL,
    [subject] nvarchar(200) NULL,
    [body] nvarchar(max) NULL,
    [priority] int NOT NULL DEFAULT 0,
    [date] nvarchar(20) NULL,
    [isNotificationPopUp] bit NOT NULL DEFAULT 0,
    [isRead] bit NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[AML_Config] (
    [ID] decimal(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Datecreated] nvarchar(20) NULL,
    [LastIDRead] int NOT NULL DEFAULT 0,
    [srv_minutesToNotifyMaintenance] int NOT NULL DEFAULT 0,
    [srv_MsTimeDelay] int NOT NULL DEFAULT 0,
    [XMLPath] nvarchar(400) NULL,
    [srv_autoSwitch] bit NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[SystemIDs] (
    [LastUserID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [LastTransactionID] int NOT NULL DEFAULT 0,
    [LastMerchantID] int NOT NULL DEFAULT 0,
    [LastElementID] int NOT NULL DEFAULT 0,
    [LastCategoryID] int NOT NULL DEFAULT 0,
    [LastSubCategoryID] int NOT NULL DEFAULT 0,
    [LastAccountNo] int NOT NULL DEFAULT 0,
    [LastAMLID] int NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[User_Blocked_AML] (
    [ID] decimal(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserID] decimal(18,0) NOT NULL,
    [BOuserID] decimal(18,0) NOT NULL DEFAULT 0,
    [EntityID] decimal(18,0) NOT NULL,
    [Datecreated] nvarchar(20) NULL,
    [DateTreated] nvarchar(20) NULL,
    [Status] nvarchar(20) NULL
);

CREATE TABLE [dbo].[User_Lite] (
    [ID] decimal(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserID] int NULL,
    [MobileNo] nvarchar(20) NULL,
    [Status] nvarchar(20) NULL,
    [DeviceID] nvarchar(200) NULL,
    [Fname] nvarchar(100) NULL,
    [Lname] nvarchar(100) NULL,
    [FatherName] nvarchar(100) NULL,
    [MotherName] nvarchar(100) NULL,
    [DOB] nvarchar(8) NULL,
    [Gender] nvarchar(10) NULL,
    [MaritalStatus] nvarchar(20) NULL,
    [isPassport] bit NULL,
    [Picture1] varbinary(max) NULL,
    [Picture2] varbinary(max) NULL,
    [Token] nvarchar(400) NULL,
    [Model] nvarchar(100) NULL,
    [LocalModel] nvarchar(100) NULL,
    [SysName] nvarchar(100) NULL,
    [SysVersion] nvarchar(50) NULL,
    [ActivationCode] nvarchar(20) NULL,
    [WrongAC] tinyint NULL,
    [ResendAC] tinyint NULL,
    [DateAC] nvarchar(20) NULL,
    [isCheckedID] bit NULL,
    [isCheckedelectoral] bit NULL,
    [isCheckedBlackList] bit NULL,
    [isCheckedDNFS] bit NULL,
    [DateAdded] nvarchar(20) NULL,
    [DateTreated] nvarchar(20) NULL,
    [CitizenID] nvarchar(50) NULL,
    [Address1] nvarchar(200) NULL,
    [Address2] nvarchar(200) NULL,
    [Country] nvarchar(50) NULL,
    [PostalCode] nvarchar(20) NULL,
    [Longitude] nvarchar(30) NULL,
    [Latitude] nvarchar(30) NULL,
    [ProfilePicture] varbinary(max) NULL,
    [PIN] nvarchar(100) NULL,
    [BillPicture] varbinary(max) NULL,
    [isCitizenIDChanged] bit NOT NULL DEFAULT 0,
    [isFnameChanged] bit NOT NULL DEFAULT 0,
    [isLnameChanged] bit NOT NULL DEFAULT 0,
    [isFathernameChanged] bit NOT NULL DEFAULT 0,
    [isMothernameChanged] bit NOT NULL DEFAULT 0,
    [isDOBChanged] bit NOT NULL DEFAULT 0,
    [isGenderChanged] bit NOT NULL DEFAULT 0,
    [BillType] nvarchar(50) NULL
);

CREATE TABLE [dbo].[user_master] (
    [ID] decimal(18,0) IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserID] int NOT NULL DEFAULT 0,
    [ParentID] int NOT NULL DEFAULT 0,
    [MBuserID] nvarchar(50) NULL,
    [RimNo] nvarchar(50) NULL,
    [IBusername] nvarchar(100) NULL,
    [MBusername] nvarchar(100) NULL,
    [isMBuser] tinyint NOT NULL DEFAULT 0,
    [Fname] nvarchar(100) NULL,
    [Mname] nvarchar(100) NULL,
    [Lname] nvarchar(100) NULL,
    [Title] nvarchar(20) NULL,
    [MobileNo] nvarchar(20) NULL,
    [Email] nvarchar(200) NULL,
    [DeviceID] nvarchar(200) NULL,
    [Token] nvarchar(400) NULL,
    [Model] nvarchar(100) NULL,
    [LocalModel] nvarchar(100) NULL,
    [SysName] nvarchar(100) NULL,
    [SysVersion] nvarchar(50) NULL,
    [Status] nvarchar(20) NULL,
    [PIN] nvarchar(100) NULL,
    [WrongPin] tinyint NOT NULL DEFAULT 0,
    [ActivationCode] nvarchar(20) NULL,
    [DateAC] nvarchar(20) NULL,
    [WrongAC] tinyint NOT NULL DEFAULT 0,
    [UnlockCode] nvarchar(20) NULL,
    [DateUC] nvarchar(20) NULL,
    [WrongUC] tinyint NOT NULL DEFAULT 0,
    [WrongHeader] tinyint NOT NULL DEFAULT 0,
    [Serial] nvarchar(100) NULL,
    [QRstamp] nvarchar(100) NULL,
    [QRkey] nvarchar(400) NULL,
    [QRdata] nvarchar(max) NULL,
    [MaxQRusage] smallint NOT NULL DEFAULT 0,
    [QRusage] smallint NOT NULL DEFAULT 0,
    [MaxSubAcc] smallint NOT NULL DEFAULT 0,
    [DateEnrollment] nvarchar(20) NULL,
    [DateLastLogin] nvarchar(20) NULL,
    [isLatinText] tinyint NOT NULL DEFAULT 0,
    [IsExpress] bit NULL,
    [Branch] nvarchar(50) NULL,
    [BusinessOwner] nvarchar(100) NULL,
    [MerchantOffer] bit NULL,
    [AllowFingerPrint] bit NULL,
    [PatternSettings] tinyint NOT NULL DEFAULT 0,
    [Picture] varbinary(max) NULL
);

CREATE TABLE [dbo].[AML_SrvDetails] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [srv_name] nvarchar(50) NOT NULL,
    [srv_status] nvarchar(10) NOT NULL,
    [srv_dateCreated] nvarchar(17) NULL,
    [srv_dateProcessed] nvarchar(17) NULL,
    [srv_TreatedBy] int NULL,
    [priority] int NOT NULL DEFAULT 0
);
