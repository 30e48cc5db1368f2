-- The archive handle of the document's last successful upload.
SELECT TOP 1 ilresponse AS handle FROM OnDoc_IL_Log WHERE dokumentid = @dokumentid AND error = 0 ORDER BY id DESC
