-- Text read from scanned pages and pictures, keyed by content so a copy or a move reuses it;
-- page_num 0 stands for a whole picture. Rows no file points to any more are kept a while.
CREATE TABLE scanned_pages (
    content_hash   TEXT NOT NULL,
    page_num       INTEGER NOT NULL,
    text           TEXT NOT NULL,
    reader_version INTEGER NOT NULL,
    read_at        INTEGER NOT NULL,
    orphaned_at    INTEGER,
    PRIMARY KEY (content_hash, page_num)
) WITHOUT ROWID;

-- 0 = done, 1 = pages waiting to be read, 2 = indexed before scanned pages were read at all.
ALTER TABLE files ADD COLUMN scan_pending INTEGER NOT NULL DEFAULT 0;
CREATE INDEX idx_files_scan_pending ON files(scan_pending, id) WHERE scan_pending != 0;

UPDATE files SET scan_pending = 2
WHERE extension IN ('.pdf', '.jpg', '.jpeg', '.png', '.tif', '.tiff')
  AND content_hash != ''
  AND (error IS NULL OR error != 'duplicate');

INSERT INTO schema_version(version) VALUES (5);
