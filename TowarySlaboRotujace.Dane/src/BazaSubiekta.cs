/*
 * Runs SQL against the database for the rest of the program and prefixes every command with a READ
 * UNCOMMITTED statement. Each call opens its own connection and closes it before returning.
 * WykonajTabele loads the whole result into a DataTable and turns cancellation into
 * OperationCanceledException. WykonajTabeleAsync runs it on the thread pool, and Skalar returns
 * one value. Both paths name and add parameters through DodajParametry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace TowarySlaboRotujace.Dane
{
    /// <summary>
    /// Warstwa dostępu do bazy Subiekta GT (SQL Server).
    /// Każda komenda jest poprzedzona prefiksem "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;",
    /// dzięki czemu odczyty nie czekają na blokady zakładane przez Subiekta.
    /// </summary>
    public static class BazaSubiekta
    {
        public const int DomyslnyLimitSek = 120;
        private const string PrefiksIzolacji = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;\r\n";

        /// <summary>Wykonuje zapytanie i zwraca wynik w pamięci (DataTable). Po pobraniu nie trzyma połączenia.</summary>
        public static DataTable WykonajTabele(DanePolaczenia dane, string sql, IDictionary<string, object> parametry, int limitSek = DomyslnyLimitSek, CancellationToken anulowanie = default(CancellationToken))
        {
            // The 30 passed here is only the connect timeout. The query limit is set separately on
            // the command.
            using (SqlConnection conn = new SqlConnection(dane.ConnectionString(30)))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = PrefiksIzolacji + sql;
                    // A zero or negative limit falls back to 120 seconds.
                    cmd.CommandTimeout = limitSek > 0 ? limitSek : DomyslnyLimitSek;
                    DodajParametry(cmd, parametry);

                    // Cancelling the token calls cmd.Cancel on the running query. Any exception
                    // from Cancel is swallowed, so the callback cannot throw into the code that
                    // cancels.
                    using (anulowanie.Register(() => { try { cmd.Cancel(); } catch { } }))
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        DataTable tabela = new DataTable();
                        try
                        {
                            da.Fill(tabela);
                        }
                        catch (SqlException) when (anulowanie.IsCancellationRequested)
                        {
                            // A SqlException raised while the token is set is treated as the
                            // result of the cancel. It is rethrown as OperationCanceledException
                            // carrying that token.
                            throw new OperationCanceledException(anulowanie);
                        }
                        // Covers a cancel that arrives after Fill has finished, so a cancelled
                        // call does not return a table.
                        anulowanie.ThrowIfCancellationRequested();
                        return tabela;
                    }
                }
            }
        }

        /// <summary>Wersja asynchroniczna — wykonuje <see cref="WykonajTabele"/> w puli wątków.</summary>
        public static Task<DataTable> WykonajTabeleAsync(DanePolaczenia dane, string sql, IDictionary<string, object> parametry, int limitSek = DomyslnyLimitSek, CancellationToken anulowanie = default(CancellationToken))
        {
            // The token is also passed to Task.Run, so a token that is already cancelled yields a
            // cancelled task without starting the query.
            return Task.Run(() => WykonajTabele(dane, sql, parametry, limitSek, anulowanie), anulowanie);
        }

        /// <summary>Wykonuje zapytanie zwracające pojedynczą wartość (np. COUNT(*)).</summary>
        public static object Skalar(DanePolaczenia dane, string sql, IDictionary<string, object> parametry, int limitSek = DomyslnyLimitSek)
        {
            using (SqlConnection conn = new SqlConnection(dane.ConnectionString(30)))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = PrefiksIzolacji + sql;
                    cmd.CommandTimeout = limitSek > 0 ? limitSek : DomyslnyLimitSek;
                    DodajParametry(cmd, parametry);
                    object wynik = cmd.ExecuteScalar();
                    // DBNull is returned as null, so callers only need to test for null.
                    return wynik == DBNull.Value ? null : wynik;
                }
            }
        }

        private static void DodajParametry(SqlCommand cmd, IDictionary<string, object> parametry)
        {
            if (parametry == null) return;
            foreach (KeyValuePair<string, object> kv in parametry)
            {
                // Keys work with or without the leading @: both "tw" and "@tw" become @tw.
                string nazwa = kv.Key.StartsWith("@", StringComparison.Ordinal) ? kv.Key : "@" + kv.Key;
                // Gotowy SqlParameter (np. z TekstVarChar) dodawany wprost;
                // inaczej zwykła wartość — typ ustala AddWithValue.
                if (kv.Value is SqlParameter prm)
                {
                    // A SqlParameter object can belong to only one command's collection. A
                    // parameter from TekstVarChar therefore must not be reused in a second call.
                    prm.ParameterName = nazwa;
                    cmd.Parameters.Add(prm);
                }
                else
                {
                    // A null value is sent as DBNull, which is SQL NULL.
                    cmd.Parameters.AddWithValue(nazwa, kv.Value ?? DBNull.Value);
                }
            }
        }

        /// <summary>Parametr typu VARCHAR o zadanym rozmiarze (zamiast domyślnego NVARCHAR z AddWithValue).</summary>
        public static SqlParameter TekstVarChar(string wartosc, int maksDlugosc = 255)
        {
            // A null text is sent as DBNull, and the size defaults to 255.
            return new SqlParameter { SqlDbType = SqlDbType.VarChar, Size = maksDlugosc, Value = wartosc ?? (object)DBNull.Value };
        }
    }
}
