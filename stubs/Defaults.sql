-- Stand-in for Defaults.sql of the Link upgrader's package: fills the new field and records the Link 5 version.
UPDATE C_1 SET C_1_F2 = 'Norway' WHERE C_1_F2 IS NULL;
INSERT INTO C_62 (PKEY, C_62_F1) VALUES (NEXT VALUE FOR GEN_C_62, '5.0.0.270');
