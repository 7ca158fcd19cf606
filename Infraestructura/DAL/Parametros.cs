/*
 * Binds positional values to a command for Dapper. The generic subclasses only fix how many values
 * there are and their types. AddParameters, which Dapper calls while building the command, pairs
 * each value with the distinct @names found in the SQL text.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;

namespace DAL
{
    /// <summary>
    /// ADB parameters given by position: the values bind to the SQL's @names in the order in which
    /// those names first appear.
    /// </summary>
    public abstract class Parametros : SqlMapper.IDynamicParameters
    {
        readonly object[] valores;

        protected Parametros(params object[] valores) => this.valores = valores;

        public void AddParameters(IDbCommand command, SqlMapper.Identity identity)
        {
            // Distinct keeps each name's first appearance, so "@a ... @b ... @a" with values (1,
            // 2) binds @a=1 and @b=2. The SQL needs at least as many distinct names as there are
            // values.
            var nombres = Regex.Matches(command.CommandText, @"@\w+").Select(m => m.Value).Distinct().ToList();
            for (int i = 0; i < valores.Length; i++)
            {
                var parametro = command.CreateParameter();
                parametro.ParameterName = nombres[i];
                // A null value is sent as DBNull, which the database reads as SQL NULL.
                parametro.Value = valores[i] ?? DBNull.Value;
                command.Parameters.Add(parametro);
            }
        }
    }

    public class Parametros<T1, T2, T3, T4, T5> : Parametros
    {
        public Parametros(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5) : base(p1, p2, p3, p4, p5) { }
    }

    public class Parametros<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> : Parametros
    {
        public Parametros(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6, T7 p7, T8 p8, T9 p9, T10 p10, T11 p11)
            : base(p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11) { }
    }
}
