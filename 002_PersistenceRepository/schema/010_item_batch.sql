-- Item batches (over the application, asset and asset_application tables of 007): the prepared batches.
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
