-- Gives the active standard profile of the staff member the standard team when it has none;
-- answers 1 and the team when it assigned one, else 0.
UPDATE profil SET team = (SELECT teamnr FROM team WHERE standard = 1 LIMIT 1)
WHERE ifnull(team, 0) = 0 AND standard = 1 AND aktiv = 1
  AND mitarbeiternr = (SELECT mitarbeiternr FROM mitarbeiter WHERE tgnummer = @tgnummer AND aktiv = 1);
SELECT CASE WHEN changes() > 0 THEN 1 ELSE 0 END AS zugewiesen,
       (SELECT bezeichnung FROM team WHERE standard = 1 LIMIT 1) AS team
