// Stand-in for MicroOrm.Dapper.Repositories (not served): turns a predicate into a T-SQL WHERE clause with parameters, written from the callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MicroOrm.Dapper.Repositories.Extensions;

namespace MicroOrm.Dapper.Repositories.SqlGenerator.SqlConditions
{
    public sealed class Condition
    {
        private readonly IDictionary<string, SqlPropertyMetadata> _columns;
        private readonly IDictionary<string, object> _parameters;

        public Condition(IEnumerable<SqlPropertyMetadata> columns, IDictionary<string, object> parameters)
        {
            _columns = columns.ToDictionary(c => c.PropertyName);
            _parameters = parameters;
        }

        public string Translate(LambdaExpression predicate) => Visit(predicate.Body);

        private string Visit(Expression e)
        {
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                    var b = (BinaryExpression)e;
                    return "(" + Visit(b.Left) + (e.NodeType == ExpressionType.AndAlso ? " AND " : " OR ") + Visit(b.Right) + ")";
                case ExpressionType.Not:
                    var operand = ((UnaryExpression)e).Operand;
                    return IsColumn(operand) ? Column(operand) + " = 0" : "NOT (" + Visit(operand) + ")";
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    return Comparison((BinaryExpression)e);
                case ExpressionType.Call:
                    return Call((MethodCallExpression)e);
                default:
                    if (IsColumn(e))
                        return Column(e) + " = 1";
                    throw new NotSupportedException("Predicate not supported: " + e);
            }
        }

        private string Comparison(BinaryExpression b)
        {
            var type = b.NodeType;
            Expression column = b.Left, value = b.Right;
            if (!IsColumn(column))
            {
                (column, value) = (value, column);
                type = type == ExpressionType.LessThan ? ExpressionType.GreaterThan
                    : type == ExpressionType.GreaterThan ? ExpressionType.LessThan
                    : type == ExpressionType.LessThanOrEqual ? ExpressionType.GreaterThanOrEqual
                    : type == ExpressionType.GreaterThanOrEqual ? ExpressionType.LessThanOrEqual : type;
            }
            var v = Evaluate(value);
            if (v == null && (type == ExpressionType.Equal || type == ExpressionType.NotEqual))
                return Column(column) + (type == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
            var op = type switch
            {
                ExpressionType.Equal => "=",
                ExpressionType.NotEqual => "<>",
                ExpressionType.LessThan => "<",
                ExpressionType.LessThanOrEqual => "<=",
                ExpressionType.GreaterThan => ">",
                _ => ">="
            };
            return Column(column) + " " + op + " " + Parameter(v);
        }

        private string Call(MethodCallExpression call)
        {
            if (call.Method.DeclaringType == typeof(string) && call.Object != null && IsColumn(call.Object))
            {
                var text = Evaluate(call.Arguments[0])?.ToString().Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
                var pattern = call.Method.Name switch
                {
                    "Contains" => "%" + text + "%",
                    "StartsWith" => text + "%",
                    "EndsWith" => "%" + text,
                    _ => throw new NotSupportedException("Predicate not supported: " + call)
                };
                return Column(call.Object) + " LIKE " + Parameter(pattern);
            }
            if (call.Method.Name == "Contains")
            {
                var (list, item) = call.Object != null ? (call.Object, call.Arguments[0]) : (call.Arguments[0], call.Arguments[1]);
                if (IsColumn(item))
                    return Column(item) + " IN " + Parameter(((IEnumerable)Evaluate(list)).Cast<object>().ToList());
            }
            if (call.Type == typeof(bool) && !DependsOnParameter(call))
                return (bool)Evaluate(call) ? "1 = 1" : "1 = 0";
            throw new NotSupportedException("Predicate not supported: " + call);
        }

        private bool IsColumn(Expression e)
        {
            e = StripConvert(e);
            if (e is MethodCallExpression call && call.Object != null && call.Arguments.Count == 0
                && (call.Method.Name.StartsWith("ToLower") || call.Method.Name.StartsWith("ToUpper")))
                return IsColumn(call.Object);
            return e is MemberExpression m && m.Expression is ParameterExpression && _columns.ContainsKey(m.Member.Name);
        }

        private string Column(Expression e)
        {
            e = StripConvert(e);
            if (e is MethodCallExpression call)
                return (call.Method.Name.StartsWith("ToLower") ? "LOWER(" : "UPPER(") + Column(call.Object) + ")";
            return _columns[((MemberExpression)e).Member.Name].ColumnName;
        }

        private static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        private string Parameter(object value)
        {
            var name = "p" + _parameters.Count;
            _parameters[name] = value;
            return "@" + name;
        }

        private static bool DependsOnParameter(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        private static object Evaluate(Expression e)
        {
            if (DependsOnParameter(e))
                throw new NotSupportedException("Predicate not supported: " + e);
            return e is ConstantExpression c ? c.Value : Expression.Lambda(e).Compile().DynamicInvoke();
        }

        private sealed class ParameterFinder : ExpressionVisitor
        {
            public bool Found;
            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }
    }
}
