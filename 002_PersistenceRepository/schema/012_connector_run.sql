-- The Defender for Cloud findings of the latest connector run: one row per staged secure score,
-- security alert or assessment, with its subscription, id, name and whole JSON.
CREATE TABLE azure_securityitem (
    endpoint       text NOT NULL,
    subscriptionid text,
    id             text,
    name           text,
    data           jsonb NOT NULL
);

-- Rebuilds azure_securityitem from one run's staged security endpoints; returns the number of
-- those endpoints loaded.
CREATE FUNCTION connector_process_security(p_runid uuid) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM azure_securityitem;
    INSERT INTO azure_securityitem (endpoint, subscriptionid, id, name, data)
    SELECT s.endpoint, e->>'subscriptionId', e->>'id', e->>'name', e
    FROM stg_graphjson s CROSS JOIN LATERAL jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid
      AND s.endpoint IN ('azureSecureScores', 'azureSecurityAlerts', 'defenderForCloudAssessments');
    RETURN (SELECT count(*)::int FROM stg_graphjson
            WHERE runid = p_runid
              AND endpoint IN ('azureSecureScores', 'azureSecurityAlerts', 'defenderForCloudAssessments'));
END $$;
