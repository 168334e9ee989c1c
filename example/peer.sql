-- A peer instance, still ON at priority 2, whose heartbeat is long past srv_minutesToNotifyMaintenance.
INSERT INTO AML_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority)
VALUES ('AML2', 'ON', '20261201000000000', '20261201000000000', NULL, 2);
