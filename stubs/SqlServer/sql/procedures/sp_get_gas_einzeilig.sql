-- The staff member's active reply addresses, then the standard addresses, each on one line;
-- nothing for an unknown TG number.
SELECT a.id, a.bezeichnung, a.bezeichnung + ', ' + a.strasse + ', ' + a.plz + ' ' + a.ort AS gas
FROM AntwortAdresse_Mitarbeiter a WHERE a.aktiv = 1 AND a.tgnummer = @tgnummer
UNION ALL
SELECT s.id, s.bezeichnung, s.bezeichnung + ', ' + s.strasse + ', ' + s.plz + ' ' + s.ort
FROM Antwortadresse s WHERE s.standard = 1 AND EXISTS (SELECT 1 FROM mitarbeiter m WHERE m.tgnummer = @tgnummer)
