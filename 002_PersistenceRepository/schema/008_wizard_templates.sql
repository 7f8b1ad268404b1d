-- Setup wizards (their steps and how far each has got), the collective a global property belongs
-- to, and test script templates with their published copies and attachments.
ALTER TABLE systemglobalproperties ADD COLUMN collective text NOT NULL DEFAULT '';

-- The settings form of the setter keeps the property under its collective; the type is not kept.
CREATE FUNCTION setglobalproperty(p_name text, p_value text, p_type text, p_collective text) RETURNS void LANGUAGE sql AS
$$ INSERT INTO systemglobalproperties (propertyname, propertyvalue, collective) VALUES (p_name, p_value, p_collective)
   ON CONFLICT (propertyname) DO UPDATE SET propertyvalue = EXCLUDED.propertyvalue, collective = EXCLUDED.collective $$;

CREATE TABLE wizardstep (
    wizardname text NOT NULL,
    step       int  NOT NULL,
    title      text NOT NULL DEFAULT '',
    body       text,
    PRIMARY KEY (wizardname, step)
);

CREATE TABLE wizardstate (
    wizardname  text PRIMARY KEY,
    currentstep int NOT NULL
);

CREATE TABLE testscripttemplate (
    templateid  serial PRIMARY KEY,
    name        text NOT NULL,
    description text,
    content     text
);

CREATE TABLE testscripttemplatepublished (
    publishedid serial PRIMARY KEY,
    templateid  int REFERENCES testscripttemplate ON DELETE SET NULL,
    name        text NOT NULL,
    description text,
    content     text,
    publishedat timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE testscriptattachment (
    fileid      serial PRIMARY KEY,
    tablename   text NOT NULL,
    itemid      int,
    filename    text NOT NULL,
    contenttype text,
    data        bytea NOT NULL,
    uploadedby  text NOT NULL,
    uploadedat  timestamptz NOT NULL DEFAULT now()
);
