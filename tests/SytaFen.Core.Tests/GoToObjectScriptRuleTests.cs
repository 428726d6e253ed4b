/*
 * Checks two rules for opening an object's script. The validator must reject a script unless it
 * declares exactly one primary object of the chosen kind, schema and name. The transformer must
 * turn a module's CREATE or CREATE OR ALTER header into ALTER and refuse tables. Each case calls a
 * static entry point with the fixed target dbo.P and compares the outcome with an expected
 * rejection code or rewritten text.
 */
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class GoToObjectScriptRuleTests
    {
        // A scripted definition is only opened when it declares exactly the chosen object.
        [Theory]
        [InlineData("CREATE PROCEDURE dbo.Q AS SELECT 1", MetadataObjectKind.StoredProcedure, "name-mismatch")]
        [InlineData("CREATE PROCEDURE hr.P AS SELECT 1", MetadataObjectKind.StoredProcedure, "schema-mismatch")]
        [InlineData("CREATE VIEW dbo.P AS SELECT 1", MetadataObjectKind.StoredProcedure, "object-kind-mismatch")]
        [InlineData("CREATE PROCEDURE dbo.P AS SELECT 1\nGO\nCREATE PROCEDURE dbo.Q AS SELECT 1", MetadataObjectKind.StoredProcedure, "multiple-module-declarations")]
        [InlineData("CREATE PROCEDURE dbo.P AS SELEC FROM", MetadataObjectKind.StoredProcedure, "parse-error")]
        [InlineData("CREATE TABLE dbo.P (Id int)\nGO\nCREATE INDEX IX_P ON dbo.P (Id)", MetadataObjectKind.Table, "none")]
        [InlineData("CREATE TABLE dbo.P (Id int)\nGO\nCREATE TABLE dbo.Q (Id int)", MetadataObjectKind.Table, "multiple-primary-object-declarations")]
        public void ValidatorAcceptsOnlyTheChosenObject(string script, MetadataObjectKind kind, string rejection)
        {
            // Every row targets dbo.P, so the rows differ only by script and kind. The index row
            // passes because CREATE INDEX does not count as a second primary object, while a
            // second CREATE TABLE does.
            var result = ObjectDefinitionScriptValidator.Validate(script, kind, "dbo", "P");

            Assert.Equal(rejection, result.Rejection);
            // IsValid must be true exactly when the rejection is "none", so a valid result still
            // carries that code rather than null.
            Assert.Equal(rejection == "none", result.IsValid);
        }

        // Modules open as ALTER; tables and sequences stay CREATE.
        [Theory]
        [InlineData("CREATE OR ALTER VIEW dbo.P AS SELECT 1", MetadataObjectKind.View, "ALTER VIEW dbo.P AS SELECT 1")]
        [InlineData("create function dbo.P() returns int as begin return 1 end", MetadataObjectKind.ScalarFunction, "ALTER function dbo.P() returns int as begin return 1 end")]
        [InlineData("ALTER PROCEDURE dbo.P AS SELECT 1", MetadataObjectKind.StoredProcedure, "ALTER PROCEDURE dbo.P AS SELECT 1")]
        [InlineData("CREATE TABLE dbo.P (Id int)", MetadataObjectKind.Table, null)]
        public void ModulesOpenAsAlter(string script, MetadataObjectKind kind, string expected)
        {
            // TryTransform returns false for the table row and leaves alter null. In the
            // lower-case function row only the leading keyword is replaced and the rest of the
            // text is kept as written, and an ALTER script passes through unchanged.
            Assert.Equal(expected != null, ModuleDefinitionAlterTransformer.TryTransform(script, kind, "dbo", "P", out var alter));
            Assert.Equal(expected, alter);
        }
    }
}
