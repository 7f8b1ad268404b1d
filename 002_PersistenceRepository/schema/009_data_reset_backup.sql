-- Who cleared, backed up or restored the data, and when; backups live in schemas backup and before_restore.
CREATE TABLE datamaintenancelog (
    logid  serial PRIMARY KEY,
    action text NOT NULL,
    by     text NOT NULL,
    utc    timestamptz NOT NULL DEFAULT now(),
    rows   bigint NOT NULL DEFAULT 0
);
