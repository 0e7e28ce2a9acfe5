-- MCCS database: the table the program reads its devices from.
CREATE TABLE LC_Monitor (
    MonitorName NVARCHAR(64) NOT NULL,
    MonitorType INT NOT NULL,
    CTRIP VARCHAR(15) NOT NULL,
    CTRPort VARCHAR(5) NOT NULL
);
