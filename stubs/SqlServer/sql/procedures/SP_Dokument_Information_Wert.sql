-- Stores one value read from the document (template field number and value).
INSERT INTO dokument_information_wert (dokumentid, vorlagenfeldnr, wert, erstellt_am) VALUES (@dokumentid, @vorlagenfeldnr, @value, getdate())
