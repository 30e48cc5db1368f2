-- A new dispatch package row; answers its id.
INSERT INTO Ondoc_Versandstrasse_Paket (ersteller, aktiv, Signed, versendet, fehler, erstellt_am) VALUES (@ersteller, 1, 1, 0, 0, getdate());
SELECT SCOPE_IDENTITY() AS paketid
