-- Base BDKapp : date de dernière connexion de chaque licence (BDKappBDDContext.UpdateLastConnectionDate).
CREATE TABLE IF NOT EXISTS licence_connection (
    licence varchar(255) PRIMARY KEY,
    last_connection_date timestamp NOT NULL
);
