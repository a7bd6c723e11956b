-- The core index: settings, watched folders, exclusions, files, their chunks, scan runs, and
-- the full-text and vector indexes over the chunks. Unix-second timestamps throughout.
CREATE TABLE schema_version (
    version    INTEGER PRIMARY KEY,
    applied_at INTEGER NOT NULL DEFAULT (unixepoch())
);

CREATE TABLE settings (
    key        TEXT PRIMARY KEY,
    value      TEXT,
    updated_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE indexed_folders (
    id              INTEGER PRIMARY KEY,
    path            TEXT NOT NULL UNIQUE,
    enabled         INTEGER NOT NULL DEFAULT 1,
    added_at        INTEGER NOT NULL,
    last_scanned_at INTEGER,
    scan_status     TEXT NOT NULL DEFAULT 'pending'
);

CREATE TABLE excluded_patterns (
    id      INTEGER PRIMARY KEY,
    pattern TEXT NOT NULL,
    type    TEXT NOT NULL DEFAULT 'glob',
    UNIQUE(pattern, type)
);

-- Folders no one means to search: tool and system folders (GlobMatcher semantics).
INSERT INTO excluded_patterns(pattern, type) VALUES
    ('**/.git/**', 'glob'),
    ('**/.svn/**', 'glob'),
    ('**/node_modules/**', 'glob'),
    ('**/$RECYCLE.BIN/**', 'glob'),
    ('**/System Volume Information/**', 'glob'),
    ('**/.Trash-*/**', 'glob');

CREATE TABLE files (
    id              INTEGER PRIMARY KEY,
    path            TEXT NOT NULL UNIQUE,
    parent_dir      TEXT NOT NULL,
    name            TEXT NOT NULL,
    extension       TEXT NOT NULL,
    size_bytes      INTEGER NOT NULL,
    mtime           INTEGER NOT NULL,
    content_hash    TEXT NOT NULL DEFAULT '',
    indexed_at      INTEGER NOT NULL,
    parser_version  INTEGER NOT NULL,
    chunker_version INTEGER NOT NULL,
    chunk_count     INTEGER NOT NULL DEFAULT 0,
    error           TEXT
);
CREATE INDEX idx_files_content_hash ON files(content_hash);
CREATE INDEX idx_files_mtime ON files(mtime DESC, id DESC);
CREATE INDEX idx_files_parent_dir ON files(parent_dir);

CREATE TABLE chunks (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    file_id         INTEGER NOT NULL REFERENCES files(id) ON DELETE CASCADE,
    chunk_idx       INTEGER NOT NULL,
    text            TEXT NOT NULL,
    raw_text        TEXT NOT NULL,
    char_start      INTEGER NOT NULL,
    char_end        INTEGER NOT NULL,
    token_count     INTEGER NOT NULL,
    page_num        INTEGER,
    section_heading TEXT,
    UNIQUE(file_id, chunk_idx)
);

CREATE TABLE indexing_jobs (
    id            INTEGER PRIMARY KEY,
    started_at    INTEGER NOT NULL,
    completed_at  INTEGER,
    status        TEXT NOT NULL,
    folders_json  TEXT NOT NULL,
    total_files   INTEGER,
    indexed_files INTEGER NOT NULL DEFAULT 0,
    failed_files  INTEGER NOT NULL DEFAULT 0,
    total_chunks  INTEGER NOT NULL DEFAULT 0,
    error         TEXT
);

-- 384 float32 per chunk; the default L2 distance on unit vectors.
CREATE VIRTUAL TABLE chunk_vectors USING vec0(
    chunk_id INTEGER PRIMARY KEY,
    embedding float[384]
);

-- The chunk text, header included, read from chunks by rowid = chunks.id.
CREATE VIRTUAL TABLE chunks_fts USING fts5(
    text,
    content='chunks',
    content_rowid='id',
    tokenize='unicode61 remove_diacritics 2'
);

-- A file's delete cascades to its chunks; these keep the FTS and vector rows in step.
CREATE TRIGGER chunks_ai AFTER INSERT ON chunks BEGIN
    INSERT INTO chunks_fts(rowid, text) VALUES (new.id, new.text);
END;

CREATE TRIGGER chunks_ad AFTER DELETE ON chunks BEGIN
    INSERT INTO chunks_fts(chunks_fts, rowid, text) VALUES ('delete', old.id, old.text);
    DELETE FROM chunk_vectors WHERE chunk_id = old.id;
END;

CREATE TRIGGER chunks_au AFTER UPDATE OF text ON chunks BEGIN
    INSERT INTO chunks_fts(chunks_fts, rowid, text) VALUES ('delete', old.id, old.text);
    INSERT INTO chunks_fts(rowid, text) VALUES (new.id, new.text);
END;

INSERT INTO schema_version(version) VALUES (1);
