-- The DataMatrix content and layout for a document: type, content, document id, format,
-- text, edge length, font, font size, width, height.
SELECT v.barcodetype, v.datamatrixcontent || ';' || d.dokumentid || ';' || ifnull(d.nrpar00, ''), d.dokumentid, 'DataMatrix',
       d.dokumentid, '10', a.Zusatzfont, a.ZusatzfontSize, v.bcw, v.bch
FROM dokument d JOIN office_vorlage v ON v.office_vorlagenr = d.office_vorlagenr, (SELECT * FROM ondoc_appparams LIMIT 1) a
WHERE d.dokumentid = @dokumentid
