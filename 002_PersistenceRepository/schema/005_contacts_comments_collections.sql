-- Users, app groups, collection classes and collections, and the contacts and comments on them.
CREATE EXTENSION IF NOT EXISTS citext;

CREATE TABLE users (
    userid   text PRIMARY KEY,
    username text NOT NULL DEFAULT '',
    email    text NOT NULL DEFAULT ''
);

CREATE TABLE appgroup (
    appgroupid serial PRIMARY KEY,
    name       text NOT NULL
);

CREATE TABLE a_collectionclass (
    collectionclassid     serial PRIMARY KEY,
    name                  citext NOT NULL UNIQUE,
    defaultcollectiontype citext NOT NULL DEFAULT '',
    description           text,
    classref              text
);

CREATE TABLE a_collection (
    collectionid      serial PRIMARY KEY,
    collectionclassid int NOT NULL REFERENCES a_collectionclass ON DELETE CASCADE,
    name              text NOT NULL,
    cref              text NOT NULL DEFAULT '',
    owner             text
);

CREATE TABLE contacts (
    contactid   serial PRIMARY KEY,
    itemtype    text NOT NULL,
    itemid      text NOT NULL,
    contacttype text NOT NULL,
    userid      text NOT NULL REFERENCES users
);

CREATE TABLE comments (
    commentid serial PRIMARY KEY,
    tablename text NOT NULL,
    recordid  text NOT NULL,
    comment   text NOT NULL,
    createdby text NOT NULL,
    createdat timestamptz NOT NULL DEFAULT now()
);

-- The currencies money can be shown in; the one marked isdisplay is the display currency, its
-- rate the number of its units per unit stored.
CREATE TABLE currency (
    code      text PRIMARY KEY,
    symbol    text NOT NULL DEFAULT '',
    rate      numeric NOT NULL DEFAULT 1,
    isdisplay boolean NOT NULL DEFAULT false
);
CREATE UNIQUE INDEX currency_one_display ON currency (isdisplay) WHERE isdisplay;
