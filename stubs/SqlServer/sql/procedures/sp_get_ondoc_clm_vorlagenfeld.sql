-- The template fields of a CLM document type: where each value comes from (ess_feldname, with
-- the rule in ess_feldname2), its field class, bookmarks and image position.
SELECT * FROM ondoc_clm_vorlagenfeld WHERE dokumenttypnr = @dokumenttypnr AND aktiv = 1 ORDER BY id
