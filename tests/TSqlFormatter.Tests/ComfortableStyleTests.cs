/*
 * Checks the Comfortable and Comfortable Minimalist styles end to end through
 * FormatterTests.AssertFormats, comparing each whole formatted script. The expectations fix the
 * layout the Comfortable formatters build: each clause keyword alone at the statement's indent,
 * its body one IndentSize (four columns) deeper, and lists one item per line. That layout carries
 * into derived tables, CTEs, INSERT sources and procedure bodies.
 */
using static TSqlFormatter.Tests.FormatterTests;

namespace TSqlFormatter.Tests;

public class ComfortableStyleTests
{
    [Fact]
    public void Comfortable_PutsEachClauseKeywordOnItsOwnLineAboveItsBody()
    {
        const string sql =
            "select distinct a.id, b.name as nm, count(*) as cnt from dbo.t1 a inner join dbo.t2 b on a.id = b.id " +
            "where a.x = 1 and (b.y like 'z%' or b.y is null) group by a.id, b.name having count(*) > 1 order by a.id desc";

        // DISTINCT stays on the SELECT line; WHERE breaks before AND but keeps the parenthesised
        // OR whole, and GROUP BY keeps its items on one line.
        AssertFormats("Comfortable", sql, """
            SELECT DISTINCT
                a.id,
                b.name AS nm,
                COUNT(*) AS cnt
            FROM
                dbo.t1 AS a
                INNER JOIN
                dbo.t2 AS b
                ON a.id = b.id
            WHERE
                a.x = 1
                AND (b.y LIKE 'z%' OR b.y IS NULL)
            GROUP BY
                a.id, b.name
            HAVING
                COUNT(*) > 1
            ORDER BY
                a.id DESC;
            """);
    }

    [Fact]
    public void Comfortable_NestsADerivedTableAndACteOneIndentDeeper()
    {
        const string sql =
            "select top 5 d.a from (select a from dbo.t where b = 1) as d;\n" +
            "with c as (select a, b from dbo.t) select a from c where b = 2;";

        // The derived table's parenthesis opens at the FROM body column, 4, and its query starts
        // at 8; the CTE keeps its parenthesis at column 0 and is written with a leading semicolon.
        AssertFormats("Comfortable", sql, """
            SELECT TOP 5
                d.a
            FROM
                (
                    SELECT
                        a
                    FROM
                        dbo.t
                    WHERE
                        b = 1
                ) AS d;

            ;WITH c AS
            (
                SELECT
                    a,
                    b
                FROM
                    dbo.t
            )
            SELECT
                a
            FROM
                c
            WHERE
                b = 2;
            """);
    }

    [Fact]
    public void Comfortable_ListsInsertColumnsAndValueRowsOneItemPerLine()
    {
        const string sql =
            "insert into dbo.t1 (a, b) values (1, 'x'), (2, 'y');\n" +
            "insert into dbo.t1 (a) select a from dbo.t2;";

        // EmitList puts each parenthesis at 4 and each item at 8; a SELECT source keeps the clause
        // layout at the statement's column 0.
        AssertFormats("Comfortable", sql, """
            INSERT INTO dbo.t1
                (
                    a,
                    b
                )
            VALUES
                (
                    1,
                    'x'
                ),
                (
                    2,
                    'y'
                );

            INSERT INTO dbo.t1
                (
                    a
                )
            SELECT
                a
            FROM
                dbo.t2;
            """);
    }

    [Fact]
    public void Comfortable_InsertsIntoATableVariableWithTheSemicolonAtTheEnd()
    {
        // The statement semicolon lands after the last row's closing parenthesis, or after the
        // EXECUTE source.
        AssertFormats("Comfortable", "insert into @t (a) values (1);", """
            INSERT INTO @t
                (
                    a
                )
            VALUES
                (
                    1
                );
            """);
        AssertFormats("Comfortable", "insert into @t (a) exec dbo.p;", """
            INSERT INTO @t
                (
                    a
                )
            EXECUTE dbo.p;
            """);
    }

    [Fact]
    public void ComfortableMinimalist_KeepsTheComfortableLayoutInLowercase()
    {
        // Keywords come out in lowercase, and OFFSET with its expression gets its own line like
        // the other clauses.
        AssertFormats("Comfortable Minimalist", "SELECT a, b FROM dbo.t WHERE a = 1 ORDER BY b OFFSET 5 ROWS", """
            select
                a,
                b
            from
                dbo.t
            where
                a = 1
            order by
                b
            offset
                5 rows;
            """);
    }

    [Fact]
    public void Comfortable_CarriesTheProcedureBodyIndentThroughItsClauses()
    {
        // Inside BEGIN the statement indent is 4, so each keyword lands at 4 and its body at 8,
        // INTO included.
        AssertFormats("Comfortable", "create procedure dbo.p @id int as begin select a into #t from dbo.t where id = @id; end", """
            CREATE PROCEDURE dbo.p
            (
                @id INT
            )
            AS
            BEGIN
                SELECT
                    a
                INTO
                    #t
                FROM
                    dbo.t
                WHERE
                    id = @id;
            END;
            """);
    }
}
