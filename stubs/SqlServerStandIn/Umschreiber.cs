// Stand-in für Microsoft SQL Server (Teil von stubs/): schreibt einen T-SQL-Batch in PostgreSQL um.
// Der Batch wird mit ScriptDom geparst; jede Umschreibung hängt an einem geparsten Konstrukt
// (Fragment und dessen Tokens), nie am Text einer bestimmten Abfrage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DraveNex.StandIn
{
    /// <summary>Ein Schritt des Batches: Datenbank wechseln oder PostgreSQL-Text in einer Datenbank ausführen.</summary>
    class Schritt
    {
        public string UseDatenbank;
        public string Datenbank;
        public string Sql;
    }

    class Umschreiber : TSqlFragmentVisitor
    {
        private class Ersetzung
        {
            public int Von;
            public int Bis;
            public Func<string> Text;
        }

        private readonly IList<TSqlParserToken> tokens;
        private readonly string[] text;
        private readonly string[] anhang;
        private readonly Dictionary<int, List<Ersetzung>> ersetzungen = new Dictionary<int, List<Ersetzung>>();
        private readonly HashSet<Ersetzung> aktiv = new HashSet<Ersetzung>();
        private readonly Dictionary<int, string> fremdeDatenbanken = new Dictionary<int, string>();

        // Nur im DO-Block gebraucht
        private readonly List<string> deklarationen = new List<string>();
        private readonly Dictionary<string, string> cursorAbfragen = new Dictionary<string, string>();
        private readonly Dictionary<string, string> tabellenVariablen = new Dictionary<string, string>();

        private Umschreiber(IList<TSqlParserToken> tokens)
        {
            this.tokens = tokens;
            text = tokens.Select(TokenText).ToArray();
            anhang = new string[tokens.Count];
        }

        public static List<Schritt> Umschreiben(string batch)
        {
            var parser = new TSql160Parser(true);
            var skript = (TSqlScript)parser.Parse(new StringReader(batch), out var fehler);
            if (fehler.Count > 0)
            {
                throw new InvalidOperationException($"Incorrect syntax near line {fehler[0].Line}: {fehler[0].Message}");
            }

            var umschreiber = new Umschreiber(skript.ScriptTokenStream);
            skript.Accept(umschreiber);

            var schritte = new List<Schritt>();
            var anweisungen = skript.Batches.SelectMany(b => b.Statements).ToList();
            while (anweisungen.Count > 0 && anweisungen[0] is UseStatement use)
            {
                schritte.Add(new Schritt { UseDatenbank = use.DatabaseName.Value.ToLowerInvariant() });
                anweisungen.RemoveAt(0);
            }

            if (anweisungen.Any(IstProzedural))
            {
                schritte.Add(new Schritt { Sql = umschreiber.DoBlock(anweisungen) });
                return schritte;
            }

            foreach (var anweisung in anweisungen)
            {
                var datenbank = umschreiber.fremdeDatenbanken
                    .Where(f => f.Key >= anweisung.FirstTokenIndex && f.Key <= anweisung.LastTokenIndex)
                    .Select(f => f.Value).FirstOrDefault();
                schritte.Add(new Schritt { Datenbank = datenbank, Sql = umschreiber.Anweisung(anweisung) });
            }
            return schritte;
        }

        private static bool IstProzedural(TSqlStatement anweisung)
        {
            return anweisung is IfStatement || anweisung is WhileStatement || anweisung is DeclareVariableStatement
                || anweisung is DeclareCursorStatement || anweisung is ExecuteStatement || anweisung is BeginEndBlockStatement;
        }

        // ===================
        // Tokens
        // ===================
        private static string TokenText(TSqlParserToken token)
        {
            switch (token.TokenType)
            {
                case TSqlTokenType.Identifier:
                case TSqlTokenType.Variable:
                    return Name(token.Text);
                case TSqlTokenType.QuotedIdentifier:
                    return Name(token.Text.Substring(1, token.Text.Length - 2));
                case TSqlTokenType.UnicodeStringLiteral:
                    return token.Text.Substring(1);
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                    return " ";
                default:
                    return token.Text;
            }
        }

        /// <summary>T-SQL-Namen sind ohne Rücksicht auf Groß-/Kleinschreibung: alle gehen klein hinaus, #temp und @var in Anführungszeichen.</summary>
        private static string Name(string name)
        {
            name = name.ToLowerInvariant();
            return name.All(z => char.IsLetterOrDigit(z) || z == '_') ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private void Ersetze(int von, int bis, Func<string> ersatz)
        {
            if (!ersetzungen.TryGetValue(von, out var amToken))
            {
                ersetzungen[von] = amToken = new List<Ersetzung>();
            }
            amToken.Add(new Ersetzung { Von = von, Bis = bis, Text = ersatz });
        }

        private void Ersetze(TSqlFragment fragment, Func<string> ersatz)
        {
            Ersetze(fragment.FirstTokenIndex, fragment.LastTokenIndex, ersatz);
        }

        private void Haenge(int token, string zusatz)
        {
            anhang[token] += zusatz;
        }

        private string R(TSqlFragment fragment)
        {
            return fragment == null ? "" : Render(fragment.FirstTokenIndex, fragment.LastTokenIndex);
        }

        private string Render(int von, int bis)
        {
            var sb = new StringBuilder();
            for (int i = von; i <= bis;)
            {
                var ersetzung = ersetzungen.GetValueOrDefault(i, new List<Ersetzung>())
                    .Where(e => e.Bis <= bis && !aktiv.Contains(e))
                    .OrderByDescending(e => e.Bis).FirstOrDefault();
                if (ersetzung == null)
                {
                    sb.Append(text[i]).Append(anhang[i]);
                    i++;
                    continue;
                }
                aktiv.Add(ersetzung);
                sb.Append(ersetzung.Text());
                aktiv.Remove(ersetzung);
                i = ersetzung.Bis + 1;
            }
            return sb.ToString();
        }

        /// <summary>Eine Anweisung ohne das abschließende Semikolon.</summary>
        private string Anweisung(TSqlStatement anweisung)
        {
            var bis = anweisung.LastTokenIndex;
            while (bis > anweisung.FirstTokenIndex && (tokens[bis].TokenType == TSqlTokenType.Semicolon || tokens[bis].TokenType == TSqlTokenType.WhiteSpace))
            {
                bis--;
            }
            return Render(anweisung.FirstTokenIndex, bis).Trim();
        }

        // ===================
        // Umschreibungen der Ausdrücke und Abfragen
        // ===================
        public override void Visit(SqlDataTypeReference node)
        {
            Ersetze(node, () => Datentyp(node));
        }

        private string Datentyp(SqlDataTypeReference typ)
        {
            var parameter = typ.Parameters.Count == 0 ? "" : "(" + string.Join(", ", typ.Parameters.Select(p => p.Value)) + ")";
            switch (typ.SqlDataTypeOption)
            {
                case SqlDataTypeOption.NVarChar:
                case SqlDataTypeOption.VarChar:
                    return "varchar" + parameter;
                // DATETIME becomes timestamp with microsecond steps here, whereas SQL Server's
                // datetime rounds to increments of .000, .003 or .007 seconds, so stored times can
                // differ in their last digits.
                case SqlDataTypeOption.DateTime:
                    return "timestamp";
                // BIT and TINYINT both become smallint, which also takes negative and larger
                // numbers; SQL Server limits bit to 0, 1 or NULL, turning any other nonzero value
                // into 1, and tinyint to 0 through 255.
                case SqlDataTypeOption.Bit:
                case SqlDataTypeOption.TinyInt:
                    return "smallint";
                default:
                    return typ.SqlDataTypeOption.ToString().ToLowerInvariant() + parameter;
            }
        }

        public override void Visit(FunctionCall node)
        {
            switch (node.FunctionName.Value.ToUpperInvariant())
            {
                case "ISNULL":
                    // ISNULL becomes coalesce, whose result type follows PostgreSQL's common-type
                    // rules, while SQL Server's ISNULL returns the type of its first argument and
                    // so can cut a longer replacement string to that argument's length.
                    text[node.FunctionName.FirstTokenIndex] = "coalesce";
                    break;
                case "GETDATE":
                    // localtimestamp gives the start time of the current PostgreSQL transaction,
                    // so every call inside one DO block returns the same value, whereas GETDATE in
                    // SQL Server reads the clock again for each statement.
                    Ersetze(node, () => "localtimestamp");
                    break;
                case "COUNT":
                    Haenge(node.LastTokenIndex, "::int");
                    break;
            }
        }

        public override void ExplicitVisit(QuerySpecification node)
        {
            base.ExplicitVisit(node);
            if (node.TopRowFilter != null)
            {
                Ersetze(node.TopRowFilter, () => "");
                Haenge(node.LastTokenIndex, " LIMIT " + R(node.TopRowFilter.Expression));
            }
            var zuweisungen = node.SelectElements.OfType<SelectSetVariable>().ToList();
            if (zuweisungen.Count > 0)
            {
                Ersetze(zuweisungen.First().FirstTokenIndex, zuweisungen.Last().LastTokenIndex, () =>
                    string.Join(", ", zuweisungen.Select(z => R(z.Expression))) + " INTO " + string.Join(", ", zuweisungen.Select(z => R(z.Variable))));
            }
        }

        public override void Visit(UnqualifiedJoin node)
        {
            if (node.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply)
            {
                Ersetze(node.FirstTableReference.LastTokenIndex + 1, node.SecondTableReference.FirstTokenIndex - 1, () => " LEFT JOIN LATERAL ");
                Haenge(node.SecondTableReference.LastTokenIndex, " ON TRUE");
            }
        }

        public override void Visit(ExpressionWithSortOrder node)
        {
            // In T-SQL sortiert NULL als kleinster Wert
            Haenge(node.LastTokenIndex, node.SortOrder == SortOrder.Descending ? " NULLS LAST" : " NULLS FIRST");
        }

        public override void Visit(CreateTableStatement node)
        {
            if (node.SchemaObjectName.BaseIdentifier.Value.StartsWith("#"))
            {
                text[node.FirstTokenIndex] = "CREATE TEMP";
            }
            var definition = node.Definition;
            var letzte = definition.ColumnDefinitions.Cast<TSqlFragment>().Concat(definition.TableConstraints).Max(d => d.LastTokenIndex);
            for (int i = letzte + 1; i <= node.LastTokenIndex; i++)
            {
                if (tokens[i].TokenType == TSqlTokenType.Comma)
                {
                    text[i] = "";
                }
            }
        }

        public override void Visit(SchemaObjectName node)
        {
            if (node.DatabaseIdentifier != null)
            {
                fremdeDatenbanken[node.FirstTokenIndex] = node.DatabaseIdentifier.Value.ToLowerInvariant();
                Ersetze(node.DatabaseIdentifier.FirstTokenIndex, node.SchemaIdentifier.FirstTokenIndex - 1, () => "");
            }
        }

        public override void Visit(AssignmentSetClause node)
        {
            // PostgreSQL erlaubt im SET keine Tabelle vor der Spalte
            if (node.Column != null)
            {
                Ersetze(node.Column, () => Name(node.Column.MultiPartIdentifier.Identifiers.Last().Value));
            }
        }

        public override void Visit(UpdateSpecification node)
        {
            // UPDATE t SET … FROM t JOIN x ON b [WHERE w]  =>  UPDATE t SET … FROM x WHERE (b) [AND (w)]
            if (node.FromClause?.TableReferences.Count == 1 && node.FromClause.TableReferences[0] is QualifiedJoin join
                && join.FirstTableReference is NamedTableReference erste && node.Target is NamedTableReference ziel
                && erste.Alias == null && ziel.SchemaObject.BaseIdentifier.Value.Equals(erste.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase))
            {
                var bis = node.WhereClause?.LastTokenIndex ?? node.FromClause.LastTokenIndex;
                Ersetze(node.FromClause.FirstTokenIndex, bis, () =>
                    "FROM " + R(join.SecondTableReference) + " WHERE (" + R(join.SearchCondition) + ")"
                    + (node.WhereClause == null ? "" : " AND (" + R(node.WhereClause.SearchCondition) + ")"));
            }
        }

        public override void Visit(UpdateStatement node)
        {
            // ;WITH c AS (SELECT TOP(1) * FROM t WHERE w) UPDATE c SET …  =>  UPDATE t AS c SET … WHERE ctid IN (SELECT ctid FROM t WHERE w LIMIT 1)
            var cte = node.WithCtesAndXmlNamespaces?.CommonTableExpressions.SingleOrDefault();
            var spezifikation = node.UpdateSpecification;
            if (cte != null && cte.QueryExpression is QuerySpecification abfrage && abfrage.FromClause?.TableReferences.Count == 1
                && spezifikation.Target is NamedTableReference ziel
                && ziel.SchemaObject.BaseIdentifier.Value.Equals(cte.ExpressionName.Value, StringComparison.OrdinalIgnoreCase))
            {
                Ersetze(node.FirstTokenIndex, spezifikation.LastTokenIndex, () =>
                    "UPDATE " + R(abfrage.FromClause.TableReferences[0]) + " AS " + Name(cte.ExpressionName.Value)
                    + " SET " + string.Join(", ", spezifikation.SetClauses.Select(R))
                    + " WHERE ctid IN (SELECT ctid " + Render(abfrage.FromClause.FirstTokenIndex, abfrage.LastTokenIndex) + ")");
            }
        }

        // ===================
        // DO-Block für Batches mit IF, WHILE, DECLARE, Cursor oder EXEC
        // ===================
        private string DoBlock(IEnumerable<TSqlStatement> anweisungen)
        {
            var rumpf = Block(anweisungen);
            var deklaration = deklarationen.Count == 0 ? "" : "DECLARE\n" + string.Join("\n", deklarationen.Distinct()) + "\n";
            // The whole batch runs as one PostgreSQL DO statement, so an error undoes every
            // statement before it; SQL Server outside an explicit transaction keeps the effect of
            // statements that already completed.
            return "DO $standin$\n" + deklaration + "BEGIN\n" + rumpf + "END\n$standin$";
        }

        private string Block(IEnumerable<TSqlStatement> anweisungen)
        {
            return string.Concat(anweisungen.Select(Prozedural));
        }

        private string Prozedural(TSqlStatement anweisung)
        {
            switch (anweisung)
            {
                case IfStatement wenn:
                    return "IF " + R(wenn.Predicate) + " THEN\n" + Prozedural(wenn.ThenStatement) + "END IF;\n";
                case WhileStatement solange:
                    return "WHILE " + R(solange.Predicate) + " LOOP\n" + Prozedural(solange.Statement) + "END LOOP;\n";
                case BeginEndBlockStatement block:
                    return Block(block.StatementList.Statements);
                case DeclareVariableStatement deklaration:
                    return string.Concat(deklaration.Declarations.Select(Variable));
                case DeclareCursorStatement cursor:
                    deklarationen.Add(Name(cursor.Name.Value) + " refcursor;");
                    // Only 0 and -1 are ever assigned, and the variable exists only inside this
                    // block; SQL Server's @@FETCH_STATUS belongs to the connection and can also
                    // report -2 for a fetched row that no longer exists.
                    deklarationen.Add("\"@@fetch_status\" int;");
                    cursorAbfragen[Name(cursor.Name.Value)] = Anweisung(cursor.CursorDefinition.Select);
                    return "";
                case OpenCursorStatement oeffnen:
                    return "OPEN " + Name(oeffnen.Cursor.Name.Value) + " FOR " + cursorAbfragen[Name(oeffnen.Cursor.Name.Value)] + ";\n";
                case FetchCursorStatement holen:
                    return "FETCH " + Name(holen.Cursor.Name.Value) + " INTO " + string.Join(", ", holen.IntoVariables.Select(R)) + ";\n"
                        + "\"@@fetch_status\" := CASE WHEN FOUND THEN 0 ELSE -1 END;\n";
                case CloseCursorStatement schliessen:
                    return "CLOSE " + Name(schliessen.Cursor.Name.Value) + ";\n";
                // DEALLOCATE produces nothing here, whereas SQL Server releases the cursor and its
                // name.
                case DeallocateCursorStatement _:
                case SetCommandStatement _:
                case PredicateSetStatement _:
                case BeginTransactionStatement _:
                case CommitTransactionStatement _:
                    // SET CONTEXT_INFO: der Stand-in hat keinen Trigger, der es liest;
                    // SET XACT_ABORT ON, BEGIN/COMMIT TRANSACTION: der DO-Block läuft schon als eine Transaktion
                    return "";
                case ExecuteStatement ausfuehren:
                    return Aufruf(ausfuehren);
                default:
                    return Anweisung(anweisung) + ";\n";
            }
        }

        private string Variable(DeclareVariableElement variable)
        {
            var name = R(variable.VariableName);
            if (variable.DataType is UserDataTypeReference tabellentyp)
            {
                // Tabellenvariable eines Tabellentyps
                tabellenVariablen[name] = R(tabellentyp.Name);
                return $"CREATE TEMP TABLE {name} OF {R(tabellentyp.Name)} ON COMMIT DROP;\n";
            }
            deklarationen.Add($"{name} {R(variable.DataType)};");
            return variable.Value == null ? "" : $"{name} := {R(variable.Value)};\n";
        }

        private string Aufruf(ExecuteStatement ausfuehren)
        {
            var prozedur = (ExecutableProcedureReference)ausfuehren.ExecuteSpecification.ExecutableEntity;
            var vorher = new StringBuilder();
            var argumente = new List<string>();
            foreach (var parameter in prozedur.Parameters)
            {
                var wert = R(parameter.ParameterValue);
                if (tabellenVariablen.TryGetValue(wert, out var typ))
                {
                    // Ein CALL-Argument kann keine Unterabfrage halten: erst in eine Array-Variable
                    var liste = Name(wert.Trim('"') + "[]");
                    deklarationen.Add($"{liste} {typ}[];");
                    vorher.Append($"{liste} := ARRAY(SELECT t FROM {wert} t);\n");
                    wert = liste;
                }
                argumente.Add(parameter.Variable == null ? wert : Name(parameter.Variable.Name.TrimStart('@')) + " => " + wert);
            }
            return vorher + "CALL " + R(prozedur.ProcedureReference.ProcedureReference.Name) + "(" + string.Join(", ", argumente) + ");\n";
        }
    }
}
