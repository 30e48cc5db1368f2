-- The OnDoc value of a CLM input for the field class (the input itself when none is defined).
SELECT isnull((SELECT outputvalue FROM ondoc_clm_wert WHERE fieldtype = @fieldtype AND inputvalue = @inputvalue1), @inputvalue1) AS wert
