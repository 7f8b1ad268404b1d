-- Item batches: assets and applications, which apps each asset has, and the prepared batches.
CREATE TABLE IF NOT EXISTS application (
    applicationid text PRIMARY KEY,
    name          text NOT NULL DEFAULT '',
    version       text NOT NULL DEFAULT '',
    manufacturer  text NOT NULL DEFAULT ''
);

CREATE TABLE asset (
    assetid text PRIMARY KEY,
    name    text NOT NULL DEFAULT '',
    status  text
);

CREATE TABLE asset_application (
    assetid       text NOT NULL REFERENCES asset ON DELETE CASCADE,
    applicationid text NOT NULL REFERENCES application ON DELETE CASCADE,
    PRIMARY KEY (assetid, applicationid)
);

-- A batch that sets one column of a table to one value on the listed items.
CREATE TABLE item_batch (
    batchid    serial PRIMARY KEY,
    tableref   text NOT NULL,
    columnname text NOT NULL,
    value      text,
    itemids    text[] NOT NULL,
    createdby  text NOT NULL,
    executedat timestamptz
);

-- A batch that assigns one application to the listed assets.
CREATE TABLE item_batch_app (
    batchid       serial PRIMARY KEY,
    applicationid text NOT NULL REFERENCES application ON DELETE CASCADE,
    assetids      text[] NOT NULL,
    createdby     text NOT NULL,
    executedat    timestamptz
);
