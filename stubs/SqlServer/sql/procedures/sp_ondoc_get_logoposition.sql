-- Position and size of the logo for the document type.
SELECT logo_top, logo_left, logo_width, logo_height FROM dokumenttyp WHERE dokumenttypnr = @dokumenttypnr
