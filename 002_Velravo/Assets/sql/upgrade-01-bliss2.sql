CREATE TABLE versions (
    id INTEGER NOT NULL,
    filename TEXT
);

CREATE TABLE devices (
    handle TEXT NOT NULL PRIMARY KEY,
    role TEXT NOT NULL,
    serial_number TEXT,
    name TEXT,
    pin TEXT,
    settings TEXT,
    measures TEXT,
    history TEXT,
    schedules TEXT,
    house_handle TEXT,
    user_id TEXT,
    last_update TEXT,
    last_server_update TEXT,
    hardware_mode TEXT,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    sync_version INTEGER NOT NULL DEFAULT 0,
    tz TEXT,
    tag TEXT NOT NULL DEFAULT 'DELETED',
    secret TEXT,
    channel TEXT,
    gateway_handle TEXT,
    status TEXT
);

CREATE TABLE users_houses (
    user_id TEXT NOT NULL PRIMARY KEY,
    data TEXT,
    sync_version INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE users_shares (
    user_id TEXT NOT NULL PRIMARY KEY,
    data TEXT,
    sync_version INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE sync_operations (
    id TEXT NOT NULL PRIMARY KEY,
    operation_key TEXT,
    client_sync_version INTEGER NOT NULL,
    server_sync_version INTEGER,
    is_from_server INTEGER NOT NULL DEFAULT 0,
    client_payload TEXT,
    server_payload TEXT,
    stamp TEXT NOT NULL,
    status TEXT
);
