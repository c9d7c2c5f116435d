DELETE FROM commands;
DELETE FROM device_configuration;
DELETE FROM device_configuration_shared;
