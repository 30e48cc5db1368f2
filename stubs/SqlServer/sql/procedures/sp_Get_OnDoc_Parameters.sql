-- The archive parameters of a document, then its archive attributes (fieldname, fieldvalue);
-- "Handle" carries the archive handle of an earlier upload, which makes the next one a revision.
SELECT p.bpnummer AS BpNummer, p.personnummer AS PersonNummer, d.dokumentdatum AS DokumentDatum, t.onbase_dokumenttyp AS dokumenttyp
FROM dokument d JOIN dokumenttyp t ON t.dokumenttypnr = d.dokumenttypnr LEFT JOIN partner p ON p.nrpar00 = d.nrpar00
WHERE d.dokumentid = @dokumentid;
SELECT 'EDOKA Dokument-ID' AS fieldname, d.dokumentid AS fieldvalue FROM dokument d WHERE d.dokumentid = @dokumentid
UNION ALL SELECT 'EDOKA Dokumenttyp Nr', CAST(d.dokumenttypnr AS nvarchar(20)) FROM dokument d WHERE d.dokumentid = @dokumentid
UNION ALL SELECT 'Bezeichnung', d.bezeichnung FROM dokument d WHERE d.dokumentid = @dokumentid
UNION ALL SELECT 'Partner Kurzname/Ort', p.kurzname FROM dokument d JOIN partner p ON p.nrpar00 = d.nrpar00 WHERE d.dokumentid = @dokumentid
UNION ALL SELECT 'Verantwortlich Email', m.email FROM dokument d JOIN mitarbeiter m ON m.mitarbeiternr = d.verantwortlich WHERE d.dokumentid = @dokumentid
UNION ALL SELECT 'Handle', isnull((SELECT TOP 1 ilresponse FROM OnDoc_IL_Log WHERE dokumentid = @dokumentid AND error = 0 ORDER BY id DESC), '')
