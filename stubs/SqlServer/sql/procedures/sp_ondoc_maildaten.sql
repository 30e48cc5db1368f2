-- Recipient, subject, body and on/off flag of the mail template, filled with the document,
-- sender and approval id.
SELECT m.email,
       replace(replace(replace(t.betreff, '&dokid&', isnull(@dokid, '')), '&absender&', isnull(@absender, '')), '&bewilligungid&', isnull(@bewilligungid, '')),
       replace(replace(replace(t.text, '&dokid&', isnull(@dokid, '')), '&absender&', isnull(@absender, '')), '&bewilligungid&', isnull(@bewilligungid, '')),
       t.aktiv
FROM ondoc_mailtemplate t LEFT JOIN mitarbeiter m ON m.mitarbeiternr = @empf
WHERE t.mailid = @mailid
