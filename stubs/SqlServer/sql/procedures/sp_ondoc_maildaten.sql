-- Recipient, subject, body and on/off flag of the mail template, filled with the document,
-- sender and approval id.
SELECT m.email,
       replace(replace(replace(t.betreff, '&dokid&', ifnull(@dokid, '')), '&absender&', ifnull(@absender, '')), '&bewilligungid&', ifnull(@bewilligungid, '')),
       replace(replace(replace(t.text, '&dokid&', ifnull(@dokid, '')), '&absender&', ifnull(@absender, '')), '&bewilligungid&', ifnull(@bewilligungid, '')),
       t.aktiv
FROM ondoc_mailtemplate t LEFT JOIN mitarbeiter m ON m.mitarbeiternr = @empf
WHERE t.mailid = @mailid
