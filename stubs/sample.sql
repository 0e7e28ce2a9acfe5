-- Sample rows for the MCCS stand-in: three lighting controllers (type 2), the last with no port filled
-- in (the program skips it), and one other device.
INSERT INTO LC_Monitor (MonitorName, MonitorType, CTRIP, CTRPort) VALUES ('Hall light', 2, '127.0.0.2', 4001);
INSERT INTO LC_Monitor (MonitorName, MonitorType, CTRIP, CTRPort) VALUES ('Stage light', 2, '127.0.0.3', 4001);
INSERT INTO LC_Monitor (MonitorName, MonitorType, CTRIP, CTRPort) VALUES ('Spare light', 2, '127.0.0.5', '');
INSERT INTO LC_Monitor (MonitorName, MonitorType, CTRIP, CTRPort) VALUES ('Door camera', 1, '127.0.0.4', 4001);
