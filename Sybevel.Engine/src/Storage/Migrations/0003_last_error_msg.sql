-- The message of a folder's last failed scan.
ALTER TABLE indexed_folders ADD COLUMN last_error_msg TEXT;

INSERT INTO schema_version(version) VALUES (3);
