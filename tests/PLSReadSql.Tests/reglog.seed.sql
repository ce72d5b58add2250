INSERT INTO School VALUES (1, 'ORG1', 1, 'Main', '127.0.0.1,1433', 'Y', '2026-12-01 00:00:00', NULL);
INSERT INTO FeesSyncSettings VALUES ('Y', 'N', 'Y', 'Y', 'Y', 'Y', '12:00 AM', '', NULL);
