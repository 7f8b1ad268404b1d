-- Base schema: the name/value store of global properties that the repositories read and write.
CREATE TABLE systemglobalproperties (
    propertyid    serial PRIMARY KEY,
    propertyname  text NOT NULL UNIQUE,
    propertyvalue text
);

CREATE FUNCTION fnglobalproperty(p_name text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT propertyvalue FROM systemglobalproperties WHERE propertyname = p_name $$;

CREATE FUNCTION setglobalproperty(p_name text, p_value text) RETURNS void LANGUAGE sql AS
$$ INSERT INTO systemglobalproperties (propertyname, propertyvalue) VALUES (p_name, p_value)
   ON CONFLICT (propertyname) DO UPDATE SET propertyvalue = EXCLUDED.propertyvalue $$;
