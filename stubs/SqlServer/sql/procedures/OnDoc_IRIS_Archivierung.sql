-- Archiving state of a document: 2 not present, 1 no content stored, 0 archive from the
-- database; a type created in Office is handed to the Office archiving instead: 4 when OnDoc
-- asks (@ondocdoc 1), else 3 with a message. Handed-over documents are marked archived.
SELECT CASE
         WHEN d.dokumentid IS NULL THEN 'Dokument nicht vorhanden'
         WHEN k.DokumentID IS NULL THEN 'Image nicht vorhanden'
         WHEN t.erstellunginoffice = 1 AND isnull(@ondocdoc, '') = '1' THEN 'Archivierung via EDKB02_DMS ausgelöst'
         WHEN t.erstellunginoffice = 1 THEN 'Dokument zur Archivierung vorgemerkt: '
         ELSE 'Archivierung aus der Datenbank' END AS meldung,
       CASE
         WHEN d.dokumentid IS NULL THEN 2
         WHEN k.DokumentID IS NULL THEN 1
         WHEN t.erstellunginoffice = 1 AND isnull(@ondocdoc, '') = '1' THEN 4
         WHEN t.erstellunginoffice = 1 THEN 3
         ELSE 0 END AS status
FROM (SELECT @dokumentid AS id) p LEFT JOIN dokument d ON d.dokumentid = p.id LEFT JOIN Doks k ON k.DokumentID = p.id
     LEFT JOIN dokumenttyp t ON t.dokumenttypnr = d.dokumenttypnr;
UPDATE dokument SET archiviert = 1 WHERE dokumentid = @dokumentid
  AND dokumenttypnr IN (SELECT dokumenttypnr FROM dokumenttyp WHERE erstellunginoffice = 1)
  AND EXISTS (SELECT 1 FROM Doks WHERE DokumentID = @dokumentid)
