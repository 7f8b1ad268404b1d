-- Dashboards, their items, snapshots and recipients, the menu, projects, the OS lifecycle list
-- that the refresh-OS settings read, and collection items.
CREATE EXTENSION IF NOT EXISTS citext;

CREATE OR REPLACE FUNCTION getglobalproperty(p_name text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT fnglobalproperty(p_name) $$;

CREATE TABLE brivelin_dashboard (
    brivelin_dashboardid serial PRIMARY KEY,
    "type"      text,
    description text,
    json        text,
    title       text,
    requestdata text,
    reference   citext UNIQUE,
    "role"      text,
    bits        jsonb NOT NULL DEFAULT '{}'
);

-- Adds (p_id 0) or changes a dashboard and gives back its id (0 when there was none to change).
CREATE FUNCTION jobsondashboardaddeditdo(p_id int, p_type text, p_des text, p_json text, p_title text,
                                         p_rdt text, p_reference text, p_role text) RETURNS int LANGUAGE plpgsql AS
$$
BEGIN
    IF p_id = 0 THEN
        INSERT INTO brivelin_dashboard ("type", description, json, title, requestdata, reference, "role")
        VALUES (p_type, p_des, p_json, p_title, p_rdt, p_reference, p_role) RETURNING brivelin_dashboardid INTO p_id;
    ELSE
        UPDATE brivelin_dashboard SET "type" = p_type, description = p_des, json = p_json, title = p_title,
               requestdata = p_rdt, reference = p_reference, "role" = p_role WHERE brivelin_dashboardid = p_id;
        IF NOT FOUND THEN p_id := 0; END IF;
    END IF;
    RETURN p_id;
END
$$;

CREATE TABLE dashboard_snapshot (
    id        serial PRIMARY KEY,
    dashref   text NOT NULL,
    name      text NOT NULL DEFAULT '',
    data      text NOT NULL DEFAULT '',
    createdby text NOT NULL,
    createdat timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE dashboard_recipient (
    dashref text NOT NULL,
    userid  text NOT NULL REFERENCES users,
    PRIMARY KEY (dashref, userid)
);

CREATE TABLE a_menu (
    menuid   serial PRIMARY KEY,
    parentid int,
    name     citext NOT NULL,
    url      citext,
    "order"  int NOT NULL DEFAULT 0,
    active   boolean NOT NULL DEFAULT true
);

CREATE TABLE a_menuuserpin (
    pinid  serial PRIMARY KEY,
    userid text NOT NULL,
    name   text NOT NULL,
    url    text NOT NULL
);

CREATE TABLE a_project (
    projectid   serial PRIMARY KEY,
    tag         text,
    dashboardid int REFERENCES brivelin_dashboard ON DELETE SET NULL
);

CREATE TABLE os (
    os_id            serial PRIMARY KEY,
    os               text,
    "version"        text,
    buildnumber      text,
    insupport        boolean,
    releasedate      date,
    endofsupportdate date,
    newdevicesonly   boolean
);

-- The newest released OS with a whole-number build that is still in support.
CREATE FUNCTION cv_refresh_os_default_target() RETURNS int LANGUAGE sql STABLE AS
$$ SELECT os_id FROM os
   WHERE buildnumber ~ '^[0-9]{1,9}$' AND releasedate <= current_date AND coalesce(insupport, true)
   ORDER BY buildnumber::int DESC, releasedate DESC LIMIT 1 $$;

-- The target OS: the one chosen in the settings, else the default; no row when there is neither.
CREATE FUNCTION cv_refresh_os_target() RETURNS TABLE (target_os_id int, chosen boolean) LANGUAGE sql STABLE AS
$$ SELECT t.id, t.chosen FROM (
       SELECT o.os_id AS id, true AS chosen FROM os o WHERE o.os_id::text = getglobalproperty('RefreshOS:TargetOs')
       UNION ALL
       SELECT cv_refresh_os_default_target(), false) t
   WHERE t.id IS NOT NULL ORDER BY t.chosen DESC LIMIT 1 $$;

CREATE TABLE a_collectionitem (
    collectionid int NOT NULL REFERENCES a_collection ON DELETE CASCADE,
    itemid       text NOT NULL,
    PRIMARY KEY (collectionid, itemid)
);

CREATE VIEW v_collectionitem AS
SELECT c.cref, c.collectionid, c.collectionclassid, i.itemid
FROM a_collectionitem i JOIN a_collection c ON c.collectionid = i.collectionid;

-- The devices already sorted into one of the refresh-OS collections.
CREATE VIEW v_refresh_os_device AS
SELECT DISTINCT itemid FROM v_collectionitem WHERE cref LIKE 'REFRESH\_OS\_%';

-- A new class gets a reference from its name, made unique with a number where needed.
CREATE FUNCTION a_collectionclass_autoref() RETURNS trigger LANGUAGE plpgsql AS
$$
DECLARE
    base text := upper(trim(BOTH '_' FROM regexp_replace(NEW.name::text, '[^A-Za-z0-9]+', '_', 'g')));
    n int := 1;
BEGIN
    IF coalesce(NEW.classref, '') = '' THEN
        NEW.classref := base;
        WHILE EXISTS (SELECT 1 FROM a_collectionclass WHERE classref = NEW.classref) LOOP
            n := n + 1;
            NEW.classref := base || '_' || n;
        END LOOP;
    END IF;
    RETURN NEW;
END
$$;
CREATE TRIGGER a_collectionclass_autoref BEFORE INSERT ON a_collectionclass
    FOR EACH ROW EXECUTE FUNCTION a_collectionclass_autoref();

-- The editor's unpublished copy of a dashboard's JSON, and the published versions.
CREATE TABLE brivelin_dashboarddraft (
    brivelin_dashboardid int PRIMARY KEY REFERENCES brivelin_dashboard ON DELETE CASCADE,
    json    text NOT NULL,
    savedby text,
    savedat timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE brivelin_dashboardversion (
    versionid            serial PRIMARY KEY,
    brivelin_dashboardid int NOT NULL REFERENCES brivelin_dashboard ON DELETE CASCADE,
    json        text NOT NULL,
    publishedby text,
    publishedat timestamptz NOT NULL DEFAULT now(),
    note        text
);

-- Reusable parts that dashboards are built from.
CREATE TABLE brivelin_object (
    brivelin_objectid serial PRIMARY KEY,
    name   text NOT NULL,
    "type" text NOT NULL DEFAULT '',
    json   text NOT NULL DEFAULT '{}'
);
