-- Archive parameters of one serial-letter entry, then its attributes.
SELECT p.bpnummer AS BpNummer, p.personnummer AS PersonNummer, CONVERT(varchar(10), getdate(), 104) AS DokumentDatum, 'Serienbrief' AS dokumenttyp, 'pdf' AS dateityp
FROM partner p WHERE p.nrpar00 = @partnernr;
SELECT 'Serienbrief Nr' AS fieldname, @serienbriefnr AS fieldvalue
UNION ALL SELECT 'Eintrag Nr', @intEintragnr
UNION ALL SELECT 'EDOKA Dokument-ID', @dokumentid
UNION ALL SELECT 'Partner Kurzname/Ort', kurzname FROM partner WHERE nrpar00 = @partnernr
