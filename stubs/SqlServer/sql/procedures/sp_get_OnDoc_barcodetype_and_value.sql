-- The DataMatrix of a document: type, content, document id, format, text, edge length, font,
-- font size, width, height (from the application parameters).
SELECT '1', a.datamatrixcontent + ';' + isnull(@dokumentid, ''), isnull(@dokumentid, ''), 'DataMatrix', isnull(@dokumentid, ''),
       a.datamatrixsize, a.Zusatzfont, a.ZusatzfontSize, a.datamatrixsize, a.datamatrixsize
FROM ondoc_appparams a
