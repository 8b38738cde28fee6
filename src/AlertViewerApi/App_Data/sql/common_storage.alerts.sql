-- Alerts read by the DB types alert and ro_alert (App_Data/dbfetch) and written by CommonAlertObjectUpdater
CREATE TABLE IF NOT EXISTS avapi_alerts (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    date datetime NOT NULL,
    name nvarchar(200),
    category nvarchar(100),
    session nvarchar(100),
    status nvarchar(50),
    priority int,
    orgclient nvarchar(128),
    subtype nvarchar(128),
    username nvarchar(256),
    anonymous_key nvarchar(64)
);
-- A few alerts, written once into an empty table
INSERT INTO avapi_alerts (id, date, name, category, session, status, priority, orgclient, subtype, username, anonymous_key)
SELECT * FROM (
    SELECT 'ONLINE-0001' AS id, '2024-01-05 09:00:00' AS date, 'Payment to listed name' AS name, 'sanctions' AS category, 's1' AS session, NULL AS status, 2 AS priority, 'BankA' AS orgclient, 'online' AS subtype, NULL AS username, 'key-0001' AS anonymous_key
    UNION ALL SELECT 'BATCH-0002', '2024-01-10 10:30:00', 'Batch match', 'pep', 's1', 'in_progress', 1, 'BankA', 'online', 'alice', 'key-0002'
    UNION ALL SELECT 'ONLINE-0003', '2024-01-15 08:15:00', 'Second payment', 'sanctions', 's2', 'closed', 3, 'BankA', 'online', 'bob', NULL
    UNION ALL SELECT 'ONLINE-0004', '2024-02-01 12:00:00', 'Other bank alert', 'sanctions', 's2', 'new', 2, 'BankB', 'online', NULL, NULL
    UNION ALL SELECT 'BATCH-0005', '2024-02-10 16:45:00', 'Other subtype', 'pep', 's3', 'new', 1, 'BankA', 'batch', NULL, NULL
    UNION ALL SELECT 'ONLINE-0006', '2024-03-01 07:00:00', 'Closed long ago', 'sanctions', 's3', 'closed', 2, 'BankA', 'online', NULL, NULL
) seed
WHERE NOT EXISTS (SELECT 1 FROM avapi_alerts);
