/*
 * Holds the helpers every style test uses and the tests for style discovery, the Classic layout
 * and the behaviour shared across styles: comments, GO, parse errors and the batch separator
 * marker. Style looks a style up by name among those StyleDiscovery finds, and AssertFormats
 * formats the SQL with it through SqlFormatHelper.FormatOrError and compares the whole result. A
 * parse failure comes back from FormatOrError as text, as the parse-error test shows, so the same
 * assertion covers both outcomes.
 */
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace TSqlFormatter.Tests;

public class FormatterTests
{
    /// <summary>
    /// Single throws unless exactly one discovered style has this name, so a misspelt name fails at
    /// lookup rather than later.
    /// </summary>
    internal static IDiscoverableStyle Style(string name) =>
        StyleDiscovery.DiscoverStyles().Single(s => s.Name == name);

    /// <summary>
    /// The comparison ignores line-ending differences, so the expected raw strings match whether
    /// the output uses \r\n or \n.
    /// </summary>
    internal static void AssertFormats(string styleName, string sql, string expected) =>
        Assert.Equal(expected, SqlFormatHelper.FormatOrError(Style(styleName), sql), ignoreLineEndingDifferences: true);

    [Fact]
    public void DiscoverStyles_ReturnsTheFiveStylesInTheirOrder()
    {
        // Both the names and their order are asserted.
        Assert.Equal(
            ["Classic", "Classic Minimalist", "Comfortable", "Comfortable Minimalist", "Microsoft SQL Server Parser"],
            StyleDiscovery.DiscoverStyles().Select(s => s.Name));
    }

    [Fact]
    public void Classic_AlignsSelectInsertUpdateAndDelete()
    {
        const string sql =
            "select a.id, b.name as nm, count(*) from dbo.t1 a inner join dbo.t2 b on a.id = b.id where a.x = 1 and b.y like 'z%' group by a.id, b.name order by a.id desc;\n" +
            "insert into dbo.t1 (a, b) values (1, 'x');\n" +
            "update dbo.t1 set b = 'q', c = c + 1 where a = 1;\n" +
            "delete from dbo.t1 where a = 2;";

        // Classic starts each clause body at column 7, the width of SELECT plus a space; GROUP BY
        // and ORDER BY, being longer, take a single space instead. DELETE FROM loses FROM, and
        // table aliases gain AS.
        AssertFormats("Classic", sql, """
            SELECT a.id,
                   b.name AS nm,
                   COUNT(*)
            FROM   dbo.t1 AS a
                   INNER JOIN
                   dbo.t2 AS b
                   ON a.id = b.id
            WHERE  a.x = 1
                   AND b.y LIKE 'z%'
            GROUP BY a.id, b.name
            ORDER BY a.id DESC;

            INSERT INTO dbo.t1
                   (a, b)
            VALUES (1, 'x');

            UPDATE dbo.t1
            SET    b = 'q',
                   c = c + 1
            WHERE  a = 1;

            DELETE dbo.t1
            WHERE  a = 2;
            """);
    }

    [Fact]
    public void ClassicMinimalist_KeepsTheClassicLayoutInLowercase()
    {
        // Minimalist lowercases keywords yet keeps the column 7 alignment, padding from and where
        // to seven characters.
        AssertFormats("Classic Minimalist", "SELECT a, b FROM dbo.t1 WHERE a = 1 ORDER BY b", """
            select a,
                   b
            from   dbo.t1
            where  a = 1
            order by b;
            """);
    }

    [Fact]
    public void Classic_IndentsAProcedureBodyWithIfWhileAndTryCatch()
    {
        const string sql =
            "create procedure dbo.usp_demo @id int as begin " +
            "if @id > 0 begin select name from dbo.t1 where id = @id; end else print 'none'; " +
            "while @id < 10 set @id = @id + 1; " +
            "set @id += (select max(id) from dbo.t1 where id < 5); " +
            "begin try delete from dbo.t1 where id = @id; end try begin catch select error_message(); end catch end";

        // A procedure body indents by four and a lone IF, ELSE or WHILE statement one level
        // further; the subquery inside SET aligns FROM and WHERE under its SELECT at column 16,
        // just past the opening parenthesis.
        AssertFormats("Classic", sql, """
            CREATE PROCEDURE dbo.usp_demo
                @id INT
            AS
            BEGIN
                IF @id > 0
                BEGIN
                    SELECT name
                    FROM   dbo.t1
                    WHERE  id = @id;
                END
                ELSE
                    PRINT 'none';
                WHILE @id < 10
                    SET @id = @id + 1;
                SET @id += (SELECT MAX(id)
                            FROM   dbo.t1
                            WHERE  id < 5);
                BEGIN TRY
                    DELETE dbo.t1
                    WHERE  id = @id;
                END TRY
                BEGIN CATCH
                    SELECT ERROR_MESSAGE();
                END CATCH;
            END;
            """);
        // A function with no parameters still gets an empty pair of parentheses, and the return
        // table's types line up one column past the longest name, [order id].
        AssertFormats("Classic", "create function dbo.f() returns @r table ([order id] int, nm varchar(10)) as begin return; end", """
            CREATE FUNCTION dbo.f
            (
            )
            RETURNS @r TABLE
            (
                [order id] INT,
                nm         VARCHAR (10)
            )
            AS
            BEGIN
                RETURN;
            END;
            """);
        // The style's own Format, given a FOR on the next line, keeps the cursor options.
        Assert.Equal("""
            DECLARE c CURSOR LOCAL FOR
                SELECT a
                FROM   dbo.t;
            """, Style("Classic").Format("DECLARE c CURSOR LOCAL\nFOR SELECT a FROM dbo.t;"), ignoreLineEndingDifferences: true);
    }

    [Fact]
    public void SimpleCase_LinesAMultiLineThenUpAfterThen()
    {
        const string sql = "select a from dbo.t where b = case c when 1 then (select max(x) from dbo.u where y = 1) else 0 end;";

        // In Classic the simple CASE puts WHEN and ELSE four columns past CASE, with END under it;
        // the THEN subquery's clauses align after its opening parenthesis.
        AssertFormats("Classic", sql, """
            SELECT a
            FROM   dbo.t
            WHERE  b = CASE c
                           WHEN 1 THEN (SELECT MAX(x)
                                        FROM   dbo.u
                                        WHERE  y = 1)
                           ELSE 0
                       END;
            """);
        // Comfortable keeps that CASE shape, but the subquery takes the Comfortable layout,
        // keyword lines at its SELECT column and bodies four deeper.
        AssertFormats("Comfortable", sql, """
            SELECT
                a
            FROM
                dbo.t
            WHERE
                b = CASE c
                        WHEN 1 THEN (SELECT
                                         MAX(x)
                                     FROM
                                         dbo.u
                                     WHERE
                                         y = 1)
                        ELSE 0
                    END;
            """);
    }

    [Fact]
    public void Merge_KeepsACompoundAssignmentInItsSetClause()
    {
        const string sql = "merge dbo.t as t using dbo.s as s on t.id = s.id when matched then update set t.qty += s.qty, t.name = s.name;";

        // Classic pads the SET targets so the operators line up: t.qty plus two spaces and t.name
        // plus one both reach seven characters, and += is kept as written.
        AssertFormats("Classic", sql, """
            MERGE INTO dbo.t AS t
            USING dbo.s AS s ON t.id = s.id
            WHEN MATCHED THEN
                UPDATE
                SET t.qty  += s.qty,
                    t.name = s.name;
            """);
        AssertFormats("Comfortable", sql, """
            MERGE INTO
                dbo.t AS t
            USING
                dbo.s AS s
                ON t.id = s.id
            WHEN MATCHED THEN
                UPDATE
                SET
                    t.qty += s.qty,
                    t.name = s.name;
            """);
    }

    [Fact]
    public void Classic_KeepsTheOuterParenthesesOfATopExpression()
    {
        // The TOP expression keeps its outer parentheses and inner grouping, and the target moves
        // to column 7 on the next line.
        AssertFormats("Classic", "delete top (abs(@n)) from dbo.t where a = 1;\nupdate top ((@a + 1) * (@b)) dbo.t set a = 1;", """
            DELETE TOP (abs(@n))
                   dbo.t
            WHERE  a = 1;

            UPDATE TOP ((@a + 1) * (@b))
                   dbo.t
            SET    a = 1;
            """);
    }

    [Fact]
    public void Classic_KeepsTheSchemaAndBracketsOfHintNames()
    {
        // Table and query hint names keep their schema and brackets, while hint keywords are
        // upper-cased.
        AssertFormats("Classic", "select a from dbo.t1 with (index([ix one])) option (table hint(dbo.t1, index([ix one])), table hint([t1], forceseek([ix two] (a))));", """
            SELECT a
            FROM   dbo.t1 WITH (INDEX ([ix one]))
            OPTION (TABLE HINT(dbo.t1, INDEX ([ix one])), TABLE HINT([t1], FORCESEEK ([ix two] (a))));
            """);
    }

    [Fact]
    public void Classic_EndsALineCommentBetweenOptionsWithItsLine()
    {
        // A line comment between options stays at the end of its line, so the option after it
        // starts a new line instead of being commented out.
        AssertFormats("Classic", "alter database db1 set recovery simple, -- fast\n    auto_close off;\nalter database scoped configuration -- all replicas\nset maxdop = 4;", """
            ALTER DATABASE db1
                SET RECOVERY SIMPLE, -- fast
             AUTO_CLOSE OFF;

            ALTER DATABASE SCOPED CONFIGURATION -- all replicas
            SET MAXDOP = 4;
            """);
        // The same holds inside the ACTION, SET and WITH lists of an event session, where the item
        // after the comment continues under the first item of its list.
        AssertFormats("Classic",
            "create event session s1 on server add event sqlserver.sql_statement_completed (action (sqlserver.sql_text, -- text\n sqlserver.username))\n" +
            "add target package0.event_file (set filename = N'x.xel', -- file\n max_file_size = 5) with (max_memory = 4096 kb, -- memory\n startup_state = on);", """
            CREATE EVENT SESSION s1 ON SERVER
            ADD EVENT sqlserver.sql_statement_completed
                (
                    ACTION (sqlserver.sql_text, -- text
                            sqlserver.username)
                )
            ADD TARGET package0.event_file
                (
                    SET filename = N'x.xel', -- file
                        max_file_size = 5
                )
                WITH
                (
                    MAX_MEMORY = 4096 KB, -- memory
                    STARTUP_STATE = ON
                );
            """);
        // For the endpoint, the comment ends the STATE line and AS TCP starts the next.
        AssertFormats("Classic", "create endpoint ep1 state = started -- running\nas tcp (listener_port = 5022) for database_mirroring (role = partner);", """
            CREATE ENDPOINT ep1
                STATE = STARTED -- running
                AS TCP (
                           LISTENER_PORT = 5022
                       )
                FOR DATABASE_MIRRORING (
                                           ROLE = PARTNER
                                       );
            """);
    }

    [Fact]
    public void Microsoft_KeepsACommentAndTheTrailingGo()
    {
        // The parser style keeps the leading comment, puts GO on its own line and the comment that
        // followed GO below it.
        AssertFormats("Microsoft SQL Server Parser", "-- first\nselect 1 as x\nGO -- last", """
            -- first
            SELECT 1 AS x;
            GO
            -- last
            """);
        // The second ';' is not in the output, so the comment goes after the code before it.
        AssertFormats("Classic", "select a from t;; -- last", """
            SELECT a
            FROM   t;
            -- last
            """);
    }

    /// <summary>
    /// A parse error comes back as a block comment with the line, column and message, a blank line,
    /// then the input untouched; column 10 is where form begins in select * form t.
    /// </summary>
    [Fact]
    public void ParseError_ComesBackAsACommentAboveTheOriginalSql_WithTheLineTheUserWrote()
    {
        // The marker line gets a GO injected after it before parsing; the error still names line 3.
        AssertFormats("Classic", "select 1\n--#SQL_BATCH_SEPARATOR_DO_NOT_REMOVE#--\nselect * form t", """
            /*
            	ERROR PARSING SQL

            	Line: 3, Column: 10
            	Expected WINDOW but encountered form instead.
            */

            select 1
            --#SQL_BATCH_SEPARATOR_DO_NOT_REMOVE#--
            select * form t
            """);
    }

    [Fact]
    public void BatchSeparatorMarker_SurvivesBetweenTwoBatches()
    {
        // The marker between batches survives on its own line set off by blank lines, while each
        // batch is formatted and ends with a semicolon.
        AssertFormats("Classic", "select 1 as a\n--#SQL_BATCH_SEPARATOR_DO_NOT_REMOVE#--\nselect 2 as b", """
            SELECT 1 AS a;

            --#SQL_BATCH_SEPARATOR_DO_NOT_REMOVE#--

            SELECT 2 AS b;
            """);
    }
}
