-- Example data for CheckAml: its configuration, one service instance and three customers.
-- Sean O'Neil matches the list by name and DOB, Andreas Pieris by NationalID (RimNo) and year,
-- and Maria Ioannou matches nothing (her entity is not in Cyprus).

INSERT INTO AML_Config (Datecreated, LastIDRead, srv_minutesToNotifyMaintenance, srv_MsTimeDelay, XMLPath, srv_autoSwitch)
VALUES ('20261201000000', 0, 5, 10000, 'sanctions.xml', 1);

INSERT INTO SystemIDs (LastAMLID) VALUES (0);

INSERT INTO AML_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority)
VALUES ('AML1', 'ON', '20261201000000000', '20261201000000000', NULL, 1);

INSERT INTO user_master (UserID, RimNo, Fname, Lname, Status) VALUES (101, 'CY-90001', 'Sean', 'O''Neil', 'ACTIVE');
INSERT INTO user_master (UserID, RimNo, Fname, Lname, Status) VALUES (102, 'CY-55120', 'Andreas', 'Pieris', 'ACTIVE');
INSERT INTO user_master (UserID, RimNo, Fname, Lname, Status) VALUES (103, 'GR-10001', 'Maria', 'Ioannou', 'ACTIVE');

INSERT INTO User_Lite (UserID, Fname, Lname, DOB, DateAdded) VALUES (101, 'Sean', 'O''Neil', '05031980', '20200101120000');
INSERT INTO User_Lite (UserID, Fname, Lname, DOB, DateAdded) VALUES (102, 'Andreas', 'Pieris', '21111975', '20200101120000');
INSERT INTO User_Lite (UserID, Fname, Lname, DOB, DateAdded) VALUES (103, 'Maria', 'Ioannou', '14071990', '20200101120000');
