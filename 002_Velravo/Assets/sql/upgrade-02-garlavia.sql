CREATE TABLE configuration (
    _id INTEGER NOT NULL PRIMARY KEY,
    schema_version INTEGER,
    user_id INTEGER,
    user_given_name TEXT,
    user_last_name TEXT,
    user_email TEXT,
    user_sharing_code TEXT,
    user_country TEXT,
    user_language TEXT,
    mobile_token TEXT,
    last_update TEXT,
    user_markets TEXT,
    gcm_token TEXT,
    apn_token TEXT,
    privacy_policy_accepted_on TEXT,
    tutorial_finished_on TEXT,
    registration_skipped_on TEXT,
    client_id TEXT,
    client_model TEXT,
    ca_certificate TEXT,
    mqtt_certificate TEXT,
    user_handle TEXT,
    user_pfx TEXT
);

CREATE TABLE device_buttons (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    type TEXT,
    handle TEXT,
    plant_handle TEXT,
    name TEXT,
    data TEXT,
    last_save TEXT,
    is_cloud INTEGER
);

CREATE TABLE keys (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    type TEXT,
    handle TEXT,
    device_handle TEXT,
    device_button_handle TEXT,
    virtual_button_handle TEXT,
    scenario_handle TEXT,
    pin TEXT,
    secret BLOB,
    counter INTEGER,
    last_save TEXT,
    is_cloud INTEGER,
    channel INTEGER,
    button INTEGER,
    "index" INTEGER
);

CREATE TABLE virtual_buttons (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    type TEXT,
    handle TEXT,
    plant_handle TEXT,
    name TEXT,
    secret BLOB,
    counter INTEGER,
    last_save TEXT,
    is_cloud INTEGER
);

CREATE TABLE plants (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    handle TEXT,
    type TEXT,
    name TEXT,
    configuration TEXT,
    last_save TEXT,
    is_cloud INTEGER,
    show_in_home INTEGER,
    salt BLOB,
    status TEXT,
    client_id TEXT,
    client_serial INTEGER,
    server_data TEXT,
    server_last_save TEXT,
    is_active INTEGER,
    version INTEGER,
    role TEXT,
    access_policy TEXT,
    access_to TEXT,
    access_from TEXT,
    is_dirty INTEGER,
    has_owner INTEGER,
    home_settings TEXT,
    home_settings_version INTEGER,
    sync_home_settings INTEGER,
    user_can_edit INTEGER,
    user_can_manage_gateways INTEGER,
    user_can_manage_techs INTEGER,
    user_can_share INTEGER,
    user_can_play_ble INTEGER
);

CREATE TABLE plant_settings (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    plant_handle TEXT,
    name TEXT,
    icon TEXT
);

CREATE TABLE plants_shared (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    handle TEXT,
    plant_handle TEXT,
    plant_name TEXT,
    plant_type TEXT,
    sender_user_id INTEGER,
    sender_full_name TEXT,
    sender_email TEXT,
    recipient_given_name TEXT,
    recipient_last_name TEXT,
    recipient_email TEXT,
    has_pin INTEGER,
    show_in_home INTEGER,
    salt TEXT,
    data TEXT,
    home_settings TEXT,
    shared_on TEXT,
    accepted_on TEXT,
    rejected_on TEXT,
    status TEXT,
    sender_role TEXT,
    recipient_role TEXT
);

CREATE TABLE plants_users (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    handle TEXT,
    first_name TEXT,
    last_name TEXT,
    email TEXT,
    role TEXT,
    access_policy TEXT,
    access_to TEXT,
    access_from TEXT,
    status TEXT,
    last_save TEXT,
    plant_handle TEXT
);

CREATE TABLE remotes (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    handle TEXT,
    device_handle TEXT,
    device_channel INTEGER,
    channels_count INTEGER,
    buttons_count INTEGER,
    virtual_button_handle TEXT,
    name1 TEXT,
    icon1 TEXT,
    name2 TEXT,
    icon2 TEXT
);

CREATE TABLE rooms (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    handle TEXT,
    plant_handle TEXT,
    name TEXT,
    icon TEXT,
    color TEXT
);

CREATE TABLE rooms_remotes (
    user_id INTEGER,
    room_handle TEXT,
    remote_handle TEXT
);

CREATE TABLE scenarios (
    _id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER,
    handle TEXT,
    device_handle TEXT,
    type TEXT,
    name TEXT,
    configuration TEXT,
    last_save TEXT,
    is_cloud INTEGER,
    "index" INTEGER
);
