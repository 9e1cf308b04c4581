-- The rows a start needs. The module columns carry neither the Customer Portal bit (1024 in
-- Module1) nor the Meter Center bit (16 in Module2): those bits are a licence.
DELETE FROM tblMillennium;
INSERT INTO tblMillennium (Module1, Module2, lngIdentifier) VALUES (0, 0, 1000);
DELETE FROM tblOptions;
INSERT INTO tblOptions (strLogFilePath, intEmailFrequency, intSendEmailBuffer, intSendAgingDays)
  VALUES ('/tmp/meterdue/log', 1, 5, 5);
