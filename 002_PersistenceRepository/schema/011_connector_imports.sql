-- Connector imports: the run log, the JSON staged per run and endpoint, the optional Visio and
-- Project activity, SKU names, the licence report and the Intune installs built from the staged
-- data, Azure daily usage, pipes with their events and runs, and the alerts posted when an import
-- ends.
CREATE TABLE a_m365runlog (
    runid           uuid NOT NULL,
    endpoint        text NOT NULL,
    startedutc      timestamp,
    finishedutc     timestamp,
    success         boolean,
    rowcountout     int,
    error           text,
    progresscurrent int,
    progresstotal   int,
    source          text,
    PRIMARY KEY (runid, endpoint)
);

CREATE TABLE stg_graphjson (
    runid     uuid NOT NULL,
    endpoint  text NOT NULL,
    jsonvalue text NOT NULL,
    PRIMARY KEY (runid, endpoint)
);

CREATE TABLE tmp_visio_activity (userprincipalname text, data jsonb);
CREATE TABLE tmp_project_activity (userprincipalname text, data jsonb);

CREATE TABLE a_o365servicesfrendlynames (
    product_display_name                  text,
    string_id                             text,
    guid                                  text,
    service_plan_name                     text,
    service_plan_id                       text,
    service_plans_included_friendly_names text
);

CREATE TABLE o365_user (
    id                text PRIMARY KEY,
    userprincipalname text,
    displayname       text,
    lastactivitydate  text,
    apps              jsonb
);

CREATE TABLE o365_licence (
    userid            text,
    userprincipalname text,
    skuid             text,
    skupartnumber     text,
    productname       text
);

-- The licence report from one run's staged users, licenceDetails, activeUserDetail and
-- appUserDetail; each section names itself in application_name as 'M365 k/n label'.
CREATE FUNCTION o365_processdata_fromstaging(p_runid uuid) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('application_name', 'M365 1/3 Users', false);
    DELETE FROM o365_user;
    INSERT INTO o365_user (id, userprincipalname, displayname)
    SELECT DISTINCT ON (e->>'id') e->>'id', e->>'userPrincipalName', e->>'displayName'
    FROM stg_graphjson s CROSS JOIN LATERAL jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid AND s.endpoint = 'users' AND coalesce(e->>'id', '') <> '';

    PERFORM set_config('application_name', 'M365 2/3 Licences', false);
    DELETE FROM o365_licence;
    INSERT INTO o365_licence (userid, userprincipalname, skuid, skupartnumber, productname)
    SELECT u.id, u.userprincipalname, e->>'skuId', e->>'skuPartNumber',
           coalesce((SELECT min(f.product_display_name) FROM a_o365servicesfrendlynames f
                     WHERE lower(f.guid) = lower(e->>'skuId')), e->>'skuPartNumber')
    FROM stg_graphjson s CROSS JOIN LATERAL jsonb_array_elements(s.jsonvalue::jsonb) e
    JOIN o365_user u ON lower(u.id) = lower(e->>'msid') OR lower(u.userprincipalname) = lower(e->>'msid')
    WHERE s.runid = p_runid AND s.endpoint = 'licenseDetails';

    PERFORM set_config('application_name', 'M365 3/3 Activity', false);
    UPDATE o365_user u SET lastactivitydate = e->>'lastActivityDate'
    FROM stg_graphjson s CROSS JOIN LATERAL jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid AND s.endpoint = 'activeUserDetail'
      AND lower(e->>'userPrincipalName') = lower(u.userprincipalname);
    UPDATE o365_user u SET apps = a.apps
    FROM (SELECT lower(e->>'userPrincipalName') AS upn, jsonb_agg(e) AS apps
          FROM stg_graphjson s CROSS JOIN LATERAL jsonb_array_elements(s.jsonvalue::jsonb) e
          WHERE s.runid = p_runid AND s.endpoint = 'appUserDetail'
          GROUP BY 1) a
    WHERE a.upn = lower(u.userprincipalname);

    PERFORM set_config('application_name', '', false);
    RETURN 3;
END $$;

-- The applications held against each known device; "source" has a key per source that reports
-- one (Intune: its detected application id).
CREATE TABLE appastasis (
    deviceid   text NOT NULL,
    devicename text,
    appname    text,
    appversion text,
    publisher  text,
    "source"   jsonb NOT NULL
);

-- Holds one run's Intune installed applications (intuneAppDevices, numbered against the
-- intuneDetectedApps catalogue) against the devices of the same run's intuneManagedDevices, in
-- place of those held before; returns 1, or 0 for a run that staged none.
CREATE FUNCTION connector_process_intune(p_runid uuid) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM stg_graphjson WHERE runid = p_runid AND endpoint = 'intuneAppDevices') THEN
        RETURN 0;
    END IF;
    DELETE FROM appastasis WHERE "source" ? 'Intune';
    WITH staged AS (
        SELECT s.endpoint, e FROM stg_graphjson s CROSS JOIN LATERAL jsonb_array_elements(s.jsonvalue::jsonb) e
        WHERE s.runid = p_runid AND s.endpoint IN ('intuneAppDevices', 'intuneDetectedApps', 'intuneManagedDevices'))
    INSERT INTO appastasis (deviceid, devicename, appname, appversion, publisher, "source")
    SELECT m.e->>'id', m.e->>'deviceName', c.e->>'displayName', c.e->>'version', c.e->>'publisher',
           jsonb_build_object('Intune', c.e->>'id')
    FROM staged d
    CROSS JOIN LATERAL jsonb_array_elements_text(CASE jsonb_typeof(d.e->'apps') WHEN 'array' THEN d.e->'apps' ELSE '[]' END) n
    JOIN staged c ON c.endpoint = 'intuneDetectedApps' AND c.e->>'n' = n
    JOIN staged m ON m.endpoint = 'intuneManagedDevices' AND m.e->>'id' = d.e->>'deviceId'
    WHERE d.endpoint = 'intuneAppDevices';
    RETURN 1;
END $$;

-- Processes one run's staged data; returns the number of sections built.
CREATE FUNCTION connector_processrun(p_runid uuid) RETURNS int LANGUAGE sql AS
$$ SELECT o365_processdata_fromstaging(p_runid) + connector_process_intune(p_runid) $$;

CREATE TABLE azure_dailyusage (
    subscriptionid         text NOT NULL,
    billingperiodstartdate date NOT NULL,
    date                   date NOT NULL,
    metercategory          text,
    metername              text,
    resourceid             text,
    resourcegroup          text,
    quantity               double precision,
    costinbillingcurrency  double precision,
    billingcurrency        text
);

CREATE TABLE azure_usagesummary (
    subscriptionid text,
    month          date,
    metercategory  text,
    quantity       double precision,
    cost           double precision
);

-- The monthly cost per subscription and meter category from the daily usage.
CREATE FUNCTION azure_processdailyusage() RETURNS void LANGUAGE sql AS $$
    DELETE FROM azure_usagesummary;
    INSERT INTO azure_usagesummary (subscriptionid, month, metercategory, quantity, cost)
    SELECT subscriptionid, billingperiodstartdate, coalesce(metercategory, ''), sum(quantity), sum(costinbillingcurrency)
    FROM azure_dailyusage GROUP BY 1, 2, 3;
$$;

-- An event runs one SQL function; a collection runs its events in order; a pipe runs its steps
-- (targettype 'event' or 'collection') in position order.
CREATE TABLE a_event (
    eventid      serial PRIMARY KEY,
    name         text NOT NULL,
    functionname text NOT NULL
);

CREATE TABLE a_eventcollection (
    collectionid serial PRIMARY KEY,
    name         text NOT NULL
);

CREATE TABLE a_eventcollectionitem (
    collectionid int NOT NULL,
    eventid      int NOT NULL,
    position     int NOT NULL
);

CREATE TABLE a_pipe (
    pipeid      serial PRIMARY KEY,
    name        text NOT NULL,
    pipetype    text NOT NULL,
    sourcetable text,
    active      boolean NOT NULL DEFAULT true
);

CREATE TABLE a_pipestep (
    pipeid     int NOT NULL,
    position   int NOT NULL,
    targettype text NOT NULL,
    targetid   int NOT NULL
);

CREATE TABLE a_piperun (
    piperunid   serial PRIMARY KEY,
    pipeid      int NOT NULL,
    triggeredby text,
    startedutc  timestamp NOT NULL DEFAULT (now() at time zone 'utc'),
    finishedutc timestamp,
    status      text
);

CREATE TABLE a_piperunstep (
    piperunid int NOT NULL,
    position  int NOT NULL,
    eventid   int NOT NULL,
    label     text,
    success   boolean NOT NULL,
    error     text
);

CREATE TABLE a_alert (
    alertid    serial PRIMARY KEY,
    userid     text,
    title      text NOT NULL,
    message    text NOT NULL,
    createdutc timestamp NOT NULL DEFAULT (now() at time zone 'utc')
);
