-- A CLM document that is not kept in OnDoc: its document row and stored values go.
DELETE FROM ondoc_clm_werte WHERE dokumentid = @dokumentid;
DELETE FROM dokument WHERE dokumentid = @dokumentid
