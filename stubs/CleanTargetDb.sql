-- Stand-in for CleanTargetDb.sql of the Link upgrader's package: removes the template rows of Link5Target.fdb.
DELETE FROM C_1;
DELETE FROM ASSOC_;
