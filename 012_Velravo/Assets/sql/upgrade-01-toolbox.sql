CREATE TABLE versions (
    id INTEGER NOT NULL,
    filename TEXT
);

CREATE TABLE commands (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    device_handle TEXT,
    device_tag TEXT NOT NULL,
    serial_number TEXT,
    hardware_version TEXT,
    firmware_version TEXT,
    type TEXT NOT NULL,
    payload TEXT,
    pin TEXT,
    status TEXT NOT NULL,
    latitude TEXT,
    longitude TEXT,
    stamp TEXT
);

CREATE TABLE device_configuration (
    id INTEGER PRIMARY KEY,
    name TEXT,
    device_tag TEXT,
    configuration TEXT,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    stamp TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'PENDING'
);

CREATE TABLE device_configuration_shared (
    id INTEGER NOT NULL,
    recipient_id INTEGER,
    user_id INTEGER,
    name TEXT,
    device_tag TEXT,
    configuration TEXT,
    notes TEXT,
    is_user_deleted INTEGER NOT NULL DEFAULT 0,
    is_recipient_deleted INTEGER NOT NULL DEFAULT 0,
    stamp TEXT NOT NULL,
    shared_to_token TEXT,
    shared_to_fullname TEXT,
    shared_to_email TEXT,
    shared_by_token TEXT,
    shared_by_fullname TEXT,
    shared_by_email TEXT,
    status TEXT NOT NULL DEFAULT 'PENDING',
    PRIMARY KEY (id, shared_by_token)
);
