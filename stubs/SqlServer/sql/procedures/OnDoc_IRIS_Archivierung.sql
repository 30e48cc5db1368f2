-- Archiving state of a document created in Office: 2 not present, 1 no content stored,
-- 0 archive from the database (OnDoc documents), 3 marked for archiving (message).
SELECT CASE
         WHEN NOT EXISTS (SELECT 1 FROM dokument WHERE dokumentid = @dokumentid) THEN 'Dokument nicht vorhanden'
         WHEN NOT EXISTS (SELECT 1 FROM Doks WHERE DokumentID = @dokumentid) THEN 'Image nicht vorhanden'
         WHEN ifnull(@ondocdoc, '') = '1' THEN 'Archivierung aus OnDoc'
         ELSE 'Dokument zur Archivierung vorgemerkt: ' END AS meldung,
       CASE
         WHEN NOT EXISTS (SELECT 1 FROM dokument WHERE dokumentid = @dokumentid) THEN 2
         WHEN NOT EXISTS (SELECT 1 FROM Doks WHERE DokumentID = @dokumentid) THEN 1
         WHEN ifnull(@ondocdoc, '') = '1' THEN 0
         ELSE 3 END AS status;
UPDATE dokument SET archiviert = 1 WHERE dokumentid = @dokumentid AND ifnull(@ondocdoc, '') <> '1'
  AND EXISTS (SELECT 1 FROM Doks WHERE DokumentID = @dokumentid)
