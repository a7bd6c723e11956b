-- Where a file lives (FileSource: Local or OneDrive); older rows start as Local and the scan
-- reclassifies those under a OneDrive folder.
ALTER TABLE files ADD COLUMN source TEXT NOT NULL DEFAULT 'Local';

INSERT INTO schema_version(version) VALUES (2);
