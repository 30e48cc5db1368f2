-- A protocol row for a dispatched package; answers its id.
INSERT INTO Versandstrasse_Protokoll (tgnummer, partnernr, gasadresse, versandoption, dokumente, paketid, erstellt_am)
VALUES (@tgnummer, @partnernr, @gasadresse, @versandoption, @dokumente, @paketid, getdate());
SELECT SCOPE_IDENTITY() AS protokollid
