-- Keeps combining marks inside words, so Devanagari, Arabic with harakat and other scripts are
-- indexed as whole words, and indexes the text in FtsText.Normalize's form (fts_normalize), the
-- same form the quoted query terms take.
DROP TRIGGER chunks_ai;
DROP TRIGGER chunks_ad;
DROP TRIGGER chunks_au;
DROP TABLE chunks_fts;

CREATE VIRTUAL TABLE chunks_fts USING fts5(
    text,
    content='chunks',
    content_rowid='id',
    tokenize='unicode61 remove_diacritics 2 categories ''L* N* Co M*'''
);

CREATE TRIGGER chunks_ai AFTER INSERT ON chunks BEGIN
    INSERT INTO chunks_fts(rowid, text) VALUES (new.id, fts_normalize(new.text));
END;

CREATE TRIGGER chunks_ad AFTER DELETE ON chunks BEGIN
    INSERT INTO chunks_fts(chunks_fts, rowid, text) VALUES ('delete', old.id, fts_normalize(old.text));
    DELETE FROM chunk_vectors WHERE chunk_id = old.id;
END;

CREATE TRIGGER chunks_au AFTER UPDATE OF text ON chunks BEGIN
    INSERT INTO chunks_fts(chunks_fts, rowid, text) VALUES ('delete', old.id, fts_normalize(old.text));
    INSERT INTO chunks_fts(rowid, text) VALUES (new.id, fts_normalize(new.text));
END;

-- Never 'rebuild': that would index the raw text instead of the normalised form.
INSERT INTO chunks_fts(rowid, text) SELECT id, fts_normalize(text) FROM chunks;

INSERT INTO schema_version(version) VALUES (6);
