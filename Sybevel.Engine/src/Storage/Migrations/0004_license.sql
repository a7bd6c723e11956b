-- The licence lives in settings (lic_pro, lic_trial); this version adds no table.
INSERT INTO schema_version(version) VALUES (4);
