-- The dbWebLex database, on PostgreSQL: the pages and the search that the page calls as the
-- stored procedure dbo.[SearchWebLex]. Safe to run again.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE IF NOT EXISTS dbo.WebLex (
	Title varchar(255) NOT NULL,
	URL varchar(255) NOT NULL
);

-- Rows whose Title holds, as whole words and ignoring case, any (SearchType 0) or every one
-- (SearchType 1) of the words given; none when no word is given.
CREATE OR REPLACE FUNCTION dbo.SearchWebLex(SearchType int,
	Word0 varchar(30) = NULL, Word1 varchar(30) = NULL, Word2 varchar(30) = NULL, Word3 varchar(30) = NULL,
	Word4 varchar(30) = NULL, Word5 varchar(30) = NULL, Word6 varchar(30) = NULL, Word7 varchar(30) = NULL,
	Word8 varchar(30) = NULL, Word9 varchar(30) = NULL)
RETURNS TABLE ("Title" varchar, "URL" varchar) LANGUAGE sql STABLE AS $$
	SELECT w.Title, w.URL
	FROM dbo.WebLex w,
		(SELECT array_agg(lower(k)) AS Words
		 FROM unnest(ARRAY[Word0, Word1, Word2, Word3, Word4, Word5, Word6, Word7, Word8, Word9]) k
		 WHERE k IS NOT NULL) s,
		regexp_split_to_array(lower(w.Title), '\W+') t(TitleWords)
	WHERE CASE WHEN SearchType = 0 THEN t.TitleWords && s.Words ELSE t.TitleWords @> s.Words END
	ORDER BY w.Title
$$;
