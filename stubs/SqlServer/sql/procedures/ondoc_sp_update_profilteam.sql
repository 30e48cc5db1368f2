-- Gives the active standard profile of the staff member the standard team when it has none;
-- answers 1 and the team when it assigned one, else 0.
UPDATE profil SET team = (SELECT TOP 1 teamnr FROM team WHERE standard = 1)
WHERE isnull(team, 0) = 0 AND standard = 1 AND aktiv = 1
  AND mitarbeiternr = (SELECT mitarbeiternr FROM mitarbeiter WHERE tgnummer = @tgnummer AND aktiv = 1);
SELECT CASE WHEN @@ROWCOUNT > 0 THEN 1 ELSE 0 END AS zugewiesen,
       (SELECT TOP 1 bezeichnung FROM team WHERE standard = 1) AS team
