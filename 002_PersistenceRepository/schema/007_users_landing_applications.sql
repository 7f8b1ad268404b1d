-- User tab columns, applications and their bits, properties, site counters, dependencies,
-- package catalogue, assets, and the functions the application repository calls.
ALTER TABLE users ADD COLUMN manager text, ADD COLUMN computername text, ADD COLUMN department text;

CREATE TABLE application (
    applicationid text PRIMARY KEY,
    name          text,
    version       text,
    appgroupid    int REFERENCES appgroup,
    manufacturer  text NOT NULL DEFAULT ''
);

CREATE TABLE property (
    propertyid    serial PRIMARY KEY,
    itemtype      text NOT NULL,
    itemid        text NOT NULL,
    propertyname  text NOT NULL,
    propertyvalue text,
    "source"      text,
    "type"        text NOT NULL DEFAULT 'Data'
);

CREATE TABLE applicationbit (
    applicationid text NOT NULL,
    groupname     text NOT NULL,
    attribute     text NOT NULL,
    bitset        boolean
);

CREATE TABLE appsitecounter (
    applicationid text NOT NULL,
    collectionid  int NOT NULL REFERENCES a_collection ON DELETE CASCADE,
    scope         text NOT NULL,
    counter       int
);

CREATE TABLE appdependency (
    parentappid  text NOT NULL,
    childappid   text NOT NULL,
    relationship text NOT NULL DEFAULT '',
    createdby    text NOT NULL DEFAULT '',
    PRIMARY KEY (parentappid, childappid)
);

CREATE TABLE asset (
    assetid text PRIMARY KEY,
    name    text NOT NULL DEFAULT '',
    userid  text,
    status  text
);

CREATE TABLE asset_application (
    assetid       text NOT NULL REFERENCES asset ON DELETE CASCADE,
    applicationid text NOT NULL REFERENCES application ON DELETE CASCADE,
    PRIMARY KEY (assetid, applicationid)
);

CREATE TABLE ref_winget_package (
    packageid text PRIMARY KEY, packagename text, publisher text, license text, licenseurl text,
    publisherurl text, packageurl text, shortdescription text, firstseen timestamp, latestversion text
);
CREATE TABLE ref_winget_version (packageid text NOT NULL, version text NOT NULL);
CREATE TABLE ref_winget_installer (
    packageid text NOT NULL, version text NOT NULL, silentswitch text, minimumosversion text,
    elevationrequirement text, packagedependencies text
);
CREATE TABLE application_winget (
    applicationid text PRIMARY KEY, matchedby text, packageid text, versionfound boolean,
    versiondate timestamp, dateexact boolean, latestversion text, latestdate timestamp,
    lastnewversion timestamp, versionsbehind int, linesbehind int, installertypes text,
    architectures text, scopes text, inrepo boolean, selfupdating boolean, nativedeploy boolean
);

-- Version text as an int array of its numeric parts, so '10.2' sorts above '9.9'.
CREATE FUNCTION fnnormalizeversion(v text) RETURNS int[] LANGUAGE sql IMMUTABLE AS
$$ SELECT array_agg(x::int ORDER BY n) FROM regexp_matches(coalesce(v, ''), '\d+', 'g') WITH ORDINALITY AS m(a, n), LATERAL (SELECT a[1]) s(x) $$;

-- Palette of bit group colours, in order.
CREATE FUNCTION x_applicationbits_1() RETURNS SETOF text LANGUAGE sql AS
$$ SELECT unnest(ARRAY['#4e79a7', '#f28e2b', '#e15759', '#76b7b2', '#59a14f', '#edc948']) $$;

CREATE FUNCTION x_applicationbits_2(p_app varchar)
RETURNS TABLE ("GroupName" text, "Attribute" text, "BitSet" boolean) LANGUAGE sql AS
$$ SELECT groupname, attribute, bitset FROM applicationbit WHERE applicationid = p_app ORDER BY groupname, attribute $$;

CREATE FUNCTION x_appssummarybyslice_1(p_app varchar)
RETURNS TABLE ("AppGroupID" int, "AppGroupName" text) LANGUAGE sql AS
$$ SELECT g.appgroupid, g.name FROM application a JOIN appgroup g ON g.appgroupid = a.appgroupid WHERE a.applicationid = p_app $$;

CREATE FUNCTION "apps-sitecounters"(p_app varchar, p_scope varchar)
RETURNS TABLE ("Name" text, "Counter" int, "collectionID" int, "classID" int) LANGUAGE sql AS
$$ SELECT c.name, s.counter, c.collectionid, c.collectionclassid FROM appsitecounter s
   JOIN a_collection c ON c.collectionid = s.collectionid
   WHERE s.applicationid = p_app AND s.scope = p_scope ORDER BY c.name $$;

-- Apps the given app depends on (its children).
CREATE FUNCTION x_appdependencies_1(p_app varchar)
RETURNS TABLE ("AppID" text, "LocalID" text, "DeployType" text) LANGUAGE sql AS
$$ SELECT d.childappid, coalesce(a.name, ''), d.relationship FROM appdependency d
   LEFT JOIN application a ON a.applicationid = d.childappid WHERE d.parentappid = p_app ORDER BY 1 $$;

-- Apps that depend on the given app (its parents).
CREATE FUNCTION x_appdependencies_2(p_app varchar)
RETURNS TABLE ("AppID" text, "LocalID" text, "DeployType" text) LANGUAGE sql AS
$$ SELECT d.parentappid, coalesce(a.name, ''), d.relationship FROM appdependency d
   LEFT JOIN application a ON a.applicationid = d.parentappid WHERE d.childappid = p_app ORDER BY 1 $$;

CREATE FUNCTION x_applicationgrpdependency_2() RETURNS SETOF text LANGUAGE sql AS
$$ SELECT applicationid FROM application ORDER BY applicationid $$;

CREATE FUNCTION "apps-addappdependency"(p_app varchar, p_app2 varchar, p_rel varchar, p_user varchar)
RETURNS void LANGUAGE sql AS
$$ INSERT INTO appdependency (parentappid, childappid, relationship, createdby) VALUES (p_app, p_app2, p_rel, p_user)
   ON CONFLICT (parentappid, childappid) DO UPDATE SET relationship = EXCLUDED.relationship $$;
