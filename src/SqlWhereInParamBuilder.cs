using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Class where In Parameters should be build for SQL
    /// </summary>
    public static class SqlWhereInParamBuilder
    {
        /// <summary>
        /// Builds the where in clause.
        /// </summary>
        /// <param name="partialClause">The partial clause.</param>
        /// <param name="paramPrefix">The parameter prefix.</param>
        /// <param name="parameters">The parameters.</param>
        public static string BuildWhereInClause<T>(string partialClause, string paramPrefix, IEnumerable<T> parameters)
        {
            // Names come only from the prefix and each item's index, so item values never reach
            // the SQL text. For prefix "id" and three items this gives "@id0,@id1,@id2".
            var paramArray = parameters.Select((paramText, paramNumber) => "@" + paramPrefix + paramNumber).ToArray();
            string whereInClause = string.Join(",", paramArray);
            // partialClause must hold a "{0}" placeholder, for example "WHERE x IN ({0})". Any
            // other braces in it make string.Format throw. Empty input yields "IN ()", which SQL
            // Server rejects.
            return string.Format(partialClause.Trim(), whereInClause);
        }

        /// <summary>
        /// Adds the parameters to command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="paramPrefix">The parameter prefix.</param>
        /// <param name="parameters">The parameters.</param>
        public static void AddParamsToCommand<T>(this SqlCommand cmd, string paramPrefix, IEnumerable<T> parameters)
        {
            // Every value is bound as a string through ToString, so SQL Server converts it to the
            // column type. A null element throws here.
            var paramArrayValues = parameters.Select(paramText => paramText.ToString()).ToArray();
            // The names must match BuildWhereInClause exactly: the same prefix and the same
            // zero-based order. Use the same prefix and the same sequence for both calls.
            var paramArray = paramArrayValues.Select((paramText, paramNumber) => "@" + paramPrefix + paramNumber).ToArray();
            for (int index = 0; index < paramArray.Length; index++)
            {
                // Calling this twice with the same prefix adds duplicate parameter names on one
                // command.
                cmd.Parameters.AddWithValue(paramArray[index], paramArrayValues[index]);
            }
        }
    }
}
