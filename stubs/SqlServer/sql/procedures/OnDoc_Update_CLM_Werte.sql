-- Stores one CLM value (template field and value) of a document.
INSERT INTO ondoc_clm_werte (dokumentid, funktion, wert) VALUES (@dokumentid, @funktion, @value)
