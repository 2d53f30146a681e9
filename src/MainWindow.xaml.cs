/*
 * Parses the T-SQL typed into SqlTextBox and, for each CREATE VIEW or ALTER VIEW statement, builds
 * one grid row per output column. Each row records the column's alias and the server, database,
 * schema, table and column it is read from. A button click clears the log and the shared
 * _ColumnInfoList, parses the script and passes every statement to ProcessViewStatementBody. That
 * method fills a fresh list in two passes over the view's SELECT: the select elements create rows
 * and store the parts of each column reference, then the FROM clause is walked and each named
 * table is matched to rows by alias or table name. Empty aliases are then filled from the column
 * name, and the view's rows are appended to the click's list, which is bound to DataGridResults,
 * while every step found or skipped is logged to ResultTextBox.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace WpfParseSql {
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// One grid row for a view output column; every field starts as an empty string, so the
        /// case-insensitive comparisons on TableAlias can run on rows that never got a qualifier.
        /// </summary>
        public class ColumnInfo {
            private string _Alias = string.Empty;
            public string Alias {
                get {
                    return _Alias;
                }
                set {
                    _Alias = value;
                }
            }

            /// <summary>
            /// Holds the first part of a two-part column reference, which is later compared with a
            /// FROM alias or, when the table has no alias, with its table name.
            /// </summary>
            private string _TableAlias = string.Empty;
            public string TableAlias {
                get {
                    return _TableAlias;
                }
                set {
                    _TableAlias = value;
                }
            }

            private string _TableColumnName = string.Empty;
            public string TableColumnName {
                get {
                    return _TableColumnName;
                }
                set {
                    _TableColumnName = value;
                }
            }

            /// <summary>
            /// Server and database are set only from a FROM-clause name; schema and table name can
            /// also come from a three-part column reference.
            /// </summary>
            private string _ReferencedTableServer = string.Empty;
            public string ReferencedTableServer {
                get {
                    return _ReferencedTableServer;
                }
                set {
                    _ReferencedTableServer = value;
                }
            }

            private string _ReferencedTableDatabase = string.Empty;
            public string ReferencedTableDatabase {
                get {
                    return _ReferencedTableDatabase;
                }
                set {
                    _ReferencedTableDatabase = value;
                }
            }

            private string _ReferencedTableSchema = string.Empty;
            public string ReferencedTableSchema {
                get {
                    return _ReferencedTableSchema;
                }
                set {
                    _ReferencedTableSchema = value;
                }
            }

            private string _ReferencedTableName = string.Empty;
            public string ReferencedTableName {
                get {
                    return _ReferencedTableName;
                }
                set {
                    _ReferencedTableName = value;
                }
            }
        }

        public class ColumnInfoList {
            /// <summary>
            /// An ObservableCollection because it is bound as the grid's ItemsSource, which then
            /// follows rows added after binding.
            /// </summary>
            private ObservableCollection<ColumnInfo> _ColumnList = new ObservableCollection<ColumnInfo>();
            public ObservableCollection<ColumnInfo> ColumnList {
                get {
                    return _ColumnList;
                }
                set {
                    _ColumnList = value;
                }
            }

            /// <summary>
            /// Gives unnamed rows their source column name: for SELECT c.Name with no AS and no
            /// view column list, Alias is empty and becomes Name, while rows named by the view
            /// column list or an AS alias keep that name.
            /// </summary>
            public void FillEmptyAlias() {
                foreach (var loitem in ColumnList) {
                    if (string.IsNullOrWhiteSpace(loitem.Alias)) {
                        loitem.Alias = loitem.TableColumnName;
                    }
                }

            }

            /// <summary>
            /// Adds a row only when none exists at this position yet. The caller visits positions
            /// 0, 1, 2 in order, so the count never falls behind: a view declared with (A, B)
            /// starts with two rows, elements 0 and 1 keep A and B, and element 2 appends a row
            /// named by its AS alias or left empty.
            /// </summary>
            public void AddIfNeeded(int aSelectElementID, string aIdentifier ) {
                if ( ColumnList.Count > aSelectElementID ) {
                } else {
                    ColumnList.Add(new ColumnInfo { Alias = aIdentifier });
                }
            }

            /// <summary>
            /// One-part (column), two-part (alias.column) and three-part (schema.table.column) names
            /// are mapped; a one-part column name gives only the column name, and a four-part name
            /// leaves the row's fields empty. An index at or beyond the row count is ignored.
            /// </summary>
            public void AddReferenceIdentifier( int aSelectElementID, MultiPartIdentifier aMultiPartIdentifier ) {
                if ( ColumnList.Count > aSelectElementID ) {
                    ColumnInfo lColumnInfo = ColumnList[aSelectElementID];
                    int lIndex = 0;
                    foreach (Identifier lItem in aMultiPartIdentifier.Identifiers) {
                        if (aMultiPartIdentifier.Identifiers.Count == 1) {
                            lColumnInfo.TableColumnName = lItem.Value;
                        }
                        if (aMultiPartIdentifier.Identifiers.Count == 2) {
                            if (lIndex == 0) lColumnInfo.TableAlias = lItem.Value;
                            if (lIndex == 1) lColumnInfo.TableColumnName = lItem.Value;
                        }
                        // A three-part name fills schema and table directly and leaves TableAlias
                        // empty, so the FROM-clause matching, which compares against TableAlias,
                        // has nothing to match for this row.
                        if (aMultiPartIdentifier.Identifiers.Count == 3) {
                            if (lIndex == 0) lColumnInfo.ReferencedTableSchema = lItem.Value;
                            if (lIndex == 1) lColumnInfo.ReferencedTableName = lItem.Value;
                            if (lIndex == 2) lColumnInfo.TableColumnName = lItem.Value;
                        }
                        lIndex++;
                    }
                }
            }

            /// <summary>
            /// Copies the parts of one FROM-clause table name onto every row whose TableAlias
            /// refers to it, compared case-insensitively. With an alias, as in FROM dbo.Customer c,
            /// rows with TableAlias c get schema dbo and table Customer; without one, as in FROM
            /// dbo.Customer, rows with TableAlias Customer match. Only non-null parts are written,
            /// so a two-part name leaves server and database as they were.
            /// </summary>
            public void AddTableReference(SchemaObjectName aSchemaObjectName, Identifier aAliasIdentifier) {
                if (ColumnList.Count > 0) {
                    foreach (var loItems in ColumnList) {
                        if (aAliasIdentifier != null && loItems.TableAlias.ToLower()
                                                              == aAliasIdentifier.Value.ToLower()) {
                            if (aSchemaObjectName.ServerIdentifier != null)
                                loItems.ReferencedTableServer = aSchemaObjectName.ServerIdentifier.Value;
                            if (aSchemaObjectName.DatabaseIdentifier != null)
                                loItems.ReferencedTableDatabase = aSchemaObjectName.DatabaseIdentifier.Value;
                            if (aSchemaObjectName.SchemaIdentifier != null)
                                loItems.ReferencedTableSchema = aSchemaObjectName.SchemaIdentifier.Value;
                            if (aSchemaObjectName.BaseIdentifier != null)
                                loItems.ReferencedTableName = aSchemaObjectName.BaseIdentifier.Value;
                        } else if (aAliasIdentifier == null && aSchemaObjectName.BaseIdentifier != null
                             && aSchemaObjectName.BaseIdentifier.Value.ToLower()
                             == loItems.TableAlias.ToLower()) {
                            if (aSchemaObjectName.ServerIdentifier != null)
                                loItems.ReferencedTableServer = aSchemaObjectName.ServerIdentifier.Value;
                            if (aSchemaObjectName.DatabaseIdentifier != null)
                                loItems.ReferencedTableDatabase = aSchemaObjectName.DatabaseIdentifier.Value;
                            if (aSchemaObjectName.SchemaIdentifier != null)
                                loItems.ReferencedTableSchema = aSchemaObjectName.SchemaIdentifier.Value;
                            if (aSchemaObjectName.BaseIdentifier != null)
                                loItems.ReferencedTableName = aSchemaObjectName.BaseIdentifier.Value;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Shared state for the handlers below: reset on each click, swapped for a per-view list
        /// inside ProcessViewStatementBody, and the list that AddReferenceIdentifier and
        /// AddTableReference write to while it is swapped.
        /// </summary>
        ColumnInfoList _ColumnInfoList = new ColumnInfoList();


        public MainWindow() {
            InitializeComponent();
        }


        private void ProcessViewStatementBody( TSqlStatement sqlStatement ) {
            // Exact type comparison, so only these two node types pass; any other statement is
            // just logged.
            bool lSupported = sqlStatement.GetType() == typeof(CreateViewStatement)
                               || sqlStatement.GetType() == typeof(AlterViewStatement);
            if (lSupported) {
                // The grid is detached while rows are rebuilt and is bound again at the end to the
                // merged list.
                DataGridResults.ItemsSource = null;
                // Each view is matched on its own rows only; the click's list is taken aside here.
                ColumnInfoList lClickColumnInfoList = _ColumnInfoList;
                _ColumnInfoList = new ColumnInfoList();
                ViewStatementBody lViewStatement = (ViewStatementBody)( sqlStatement) ;

                AddLogText("Columns:");
                // Rows from the view's own column list come first, so their names take precedence
                // over AS aliases in the SELECT.
                foreach (var lItem in lViewStatement.Columns ) {
                    AddLogText(string.Format("Column:{0}",lItem.Value));
                    _ColumnInfoList.ColumnList.Add(new ColumnInfo() { Alias = lItem.Value });
                }
                AddLogText("");
                AddLogText("QueryExpression SelectElements:");
                SelectStatement lSelectStatement = lViewStatement.SelectStatement;
                var lqueryExpression = lSelectStatement.QueryExpression;
                // Only a plain SELECT is walked; for other query shapes, such as a UNION, the view
                // keeps just the rows from its column list, with no source fields.
                if (lqueryExpression.GetType() == typeof(QuerySpecification)) {
                    QuerySpecification loQuerySpec = (QuerySpecification)lqueryExpression;
                    // Position of the select element, used as the row index into the per-view
                    // list.
                    int lSelectElementID = 0;
                    foreach (var lItem in loQuerySpec.SelectElements) {
                        if (lItem.GetType() == typeof(SelectScalarExpression)) {
                            var lSelectElement = (SelectScalarExpression)lItem;
                            string lIdentifierName = string.Empty;
                            if (lSelectElement.ColumnName != null) {
                                // An alias written as an identifier becomes the row name; an alias
                                // given as a value expression is only logged, and the name stays
                                // empty.
                                if ( lSelectElement.ColumnName.ValueExpression == null ) { AddLogText(string.Format("Identifier={0}", lSelectElement.ColumnName.Identifier.Value)); lIdentifierName = lSelectElement.ColumnName.Identifier.Value; } else {
                                    AddLogText("Expression");
                                }
                            }
                            _ColumnInfoList.AddIfNeeded(lSelectElementID, lIdentifierName);
                            ScalarExpression lScalarExpression = lSelectElement.Expression;
                            // Must follow AddIfNeeded, because AddReferenceIdentifier ignores a
                            // position that has no row yet.
                            PrintSelectScalarExpressionRecurse(lSelectElementID,lScalarExpression);
                        } else {
                            // A placeholder row keeps later select elements aligned with their row
                            // positions, as with SELECT *.
                            _ColumnInfoList.AddIfNeeded(lSelectElementID,"Error, something else than SelectScalarExpression found");
                            AddLogText("We only support SelectScalarExpression.");
                        }
                        lSelectElementID++;
                        AddLogText("");

                    }
                    AddLogText("");
                    AddLogText("Table References:");
                    // Runs after all select elements, so every row already has its TableAlias when
                    // the tables are matched against it.
                    var loFromClause = loQuerySpec.FromClause;
                    if (loFromClause != null) {
                        foreach (var lItem in loFromClause.TableReferences) {
                            PrintTableReferenceRecurse(lItem);
                        }
                    }

                }
                // Called after table references so the grid shows filled aliases. The view's rows
                // are then appended to the click's list, which is rebound, so a second view
                // statement in the same script adds its rows after those of the first.
                _ColumnInfoList.FillEmptyAlias();
                foreach (var loItem in _ColumnInfoList.ColumnList) {
                    lClickColumnInfoList.ColumnList.Add(loItem);
                }
                _ColumnInfoList = lClickColumnInfoList;
                DataGridResults.ItemsSource = _ColumnInfoList.ColumnList;
            } else {
                AddLogText("Not a view statement!");
            }
        }

        /// <summary>
        /// Joins the part values with dots for the log, e.g. dbo.Customer.Name, and as a side step
        /// records the parts in the row at aSelectElementID.
        /// </summary>
        private string MultiPartIdentifierToString(int aSelectElementID,MultiPartIdentifier aMultiPartIdentifier) {
            string lstrResult = string.Empty;
            foreach (var lItem in aMultiPartIdentifier.Identifiers) {
                if (string.IsNullOrEmpty(lstrResult)) {
                    lstrResult = lItem.Value;
                } else {
                    lstrResult = lstrResult + "." + lItem.Value;
                }
            }
            _ColumnInfoList.AddReferenceIdentifier(aSelectElementID, aMultiPartIdentifier);
            return lstrResult;
        }


        private void PrintSelectScalarExpressionRecurse( int aSelectElementID, ScalarExpression aScalarExpression ) {
            // Exact type checks again: a column reference is recorded, CONVERT is unwrapped, and
            // any other expression, such as arithmetic or another function around a column, leaves
            // the row with no source fields.
            if (aScalarExpression.GetType() == typeof(ColumnReferenceExpression)) {
                var lColumnReferenceExpression = (ColumnReferenceExpression)aScalarExpression;
                AddLogText(string.Format("ColumnType={0}", lColumnReferenceExpression.ColumnType));
                MultiPartIdentifier lMultiPartIdentifier = lColumnReferenceExpression.MultiPartIdentifier;
                AddLogText(string.Format(
                    "Reference Identifier={0}",MultiPartIdentifierToString(aSelectElementID,lMultiPartIdentifier)));
            } else if ( aScalarExpression.GetType() == typeof(ConvertCall)) {
                // For CONVERT(int, c.Price) the recursion continues on c.Price, so the wrapped
                // column is still traced to its table.
                ConvertCall lConvertCall = (ConvertCall)aScalarExpression;
                ScalarExpression lScalarExpression = lConvertCall.Parameter;
                PrintSelectScalarExpressionRecurse(aSelectElementID, lScalarExpression);
            }
            else {
                AddLogText(string.Format("Not supported Expression:{0}",aScalarExpression.GetType()));
            }
        }

        /// <summary>
        /// Named tables are matched into the rows; both join kinds are split into their two sides,
        /// so nested joins reach every named table. Other references, such as derived tables, are
        /// passed over without a log line.
        /// </summary>
        private void PrintTableReferenceRecurse(TableReference aTableReference) {
            if (aTableReference.GetType() == typeof(NamedTableReference)) {
                NamedTableReference nametableRef = (NamedTableReference)aTableReference;
                Identifier lAlias = nametableRef.Alias;
                SchemaObjectName lSchemaObject = nametableRef.SchemaObject;
                AddLogText(
                    string.Format("Table Reference Schema.Base={0}.{1}",
                    (lSchemaObject.SchemaIdentifier != null ? lSchemaObject.SchemaIdentifier.Value : ""),
                    (lSchemaObject.BaseIdentifier != null ? lSchemaObject.BaseIdentifier.Value : "")
                    ));
                if (lAlias != null) {
                    AddLogText(string.Format("Table Reference Alias:{0}", lAlias.Value));
                }
                _ColumnInfoList.AddTableReference(lSchemaObject,lAlias);
            }
            if (aTableReference.GetType() == typeof(QualifiedJoin)) {
                QualifiedJoin loJoinRef = (QualifiedJoin)aTableReference;
                AddLogText(string.Format("Table Reference QualifiedJoinType ={0}", loJoinRef.QualifiedJoinType));
                PrintTableReferenceRecurse(loJoinRef.FirstTableReference);
                PrintTableReferenceRecurse(loJoinRef.SecondTableReference);
            }
            if (aTableReference.GetType() == typeof(UnqualifiedJoin)) {
                // Cast to the shared base type, which is enough to read both sides.
                JoinTableReference loJoinRef = (JoinTableReference)aTableReference;
                PrintTableReferenceRecurse(loJoinRef.FirstTableReference);
                PrintTableReferenceRecurse(loJoinRef.SecondTableReference);
            }
        }



        private void AddLogText(string aLine) {
            // Rebuilds the whole text on each call, appending one line.
            ResultTextBox.Text = ResultTextBox.Text + aLine + Environment.NewLine;
        }


        private void Button_Click(object sender, RoutedEventArgs e) {
            // The false argument turns quoted identifiers off, so double-quoted text parses as a
            // string literal rather than a name.
            var parser = new TSql120Parser(false);
            IList<ParseError> parseErrors;
            ResultTextBox.Text = "";
            // A fresh list per click, so rows from an earlier click are dropped.
            _ColumnInfoList = new ColumnInfoList();
            var fragment = parser.Parse(new StringReader(SqlTextBox.Text), out parseErrors);
            // Parse errors are logged but do not stop processing of whatever fragment the parser
            // returned.
            foreach (var parseError in parseErrors) {
                AddLogText(string.Format("Error:{0} at line nr:{1} column:{2} ",parseError.Message,parseError.Line,parseError.Column));
            }
            TSqlScript myscript = fragment as TSqlScript;
            // Without a script there is nothing to walk; only the error lines remain in the log.
            if (myscript == null) {
                return;
            }
            foreach (var lbatch in myscript.Batches) {
                foreach (var lstatement in lbatch.Statements) {
                    // Statements are processed in script order, and each view appends its rows
                    // after those of earlier views.
                    ProcessViewStatementBody(lstatement);
                }
            }
            
        }
    }
}
