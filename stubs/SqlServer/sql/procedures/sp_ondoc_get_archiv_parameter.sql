-- Archive parameters for a document handed in from outside: archive type, description, BP number,
-- person number, status, partner short name, responsible's mail and name.
SELECT t.onbase_dokumenttyp, t.bezeichnung, p.bpnummer, p.personnummer,
       CASE WHEN t.vertrag = 1 THEN 'Aktiv' ELSE 'In Aufbewahrung' END, p.kurzname,
       m.email, m.vorname + ' ' + m.name
FROM dokumenttyp t LEFT JOIN partner p ON p.nrpar00 = @partnernr LEFT JOIN mitarbeiter m ON m.tgnummer = @verantwortlich
WHERE t.dokumenttypnr = @dokumenttypnr
