using System;
using System.Configuration;
using Npgsql;

namespace ObroVia.Data
{
    /// <summary>
    /// Accès à la base BDKapp (PostgreSQL, schéma dans sql/BDKappBDD.sql).
    /// </summary>
    public class BDKappBDDContext
    {
        /// <summary>
        /// Chaîne de connexion lue dans la configuration; la connexion n'est ouverte qu'à chaque requête.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Constructeur de BDKappBDDContext.
        /// </summary>
        /// <param name="name">Nom de la chaîne de connexion dans la configuration.</param>
        public BDKappBDDContext(string name)
        {
            _connectionString = ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }

        /// <summary>
        /// Enregistre la date de dernière connexion de la licence (crée sa ligne si elle manque).
        /// </summary>
        public void UpdateLastConnectionDate(string licence, DateTime date)
        {
            using (var connection = new NpgsqlConnection(_connectionString))
            using (var command = new NpgsqlCommand(
                "INSERT INTO licence_connection (licence, last_connection_date) VALUES (@licence, @date) " +
                "ON CONFLICT (licence) DO UPDATE SET last_connection_date = EXCLUDED.last_connection_date", connection))
            {
                command.Parameters.AddWithValue("licence", licence);
                command.Parameters.AddWithValue("date", date);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
