#!/usr/bin/env bash
# Tests each job of the page, and the keyword rules they rest on, through the running site:
# it posts the form as a browser does, on rows of its own in dbo.WebLex. run.sh test runs it.
set -u
url=http://127.0.0.1:8080/WebForm1.aspx
passed=0 failed=0 page=""
psql -q -v ON_ERROR_STOP=1 <<'SQL' || exit 1
DELETE FROM dbo.WebLex WHERE URL LIKE 'http://busca.test/%';
INSERT INTO dbo.WebLex (Title, URL)
	SELECT 'Zqpage item ' || to_char(n, 'FM00'), 'http://busca.test/page' || n FROM generate_series(1, 23) n;
INSERT INTO dbo.WebLex (Title, URL) VALUES
	('Zqred apples', 'http://busca.test/red'), ('Zqgreen apples', 'http://busca.test/green'),
	('Zqred and zqgreen pears', 'http://busca.test/both'), ('Zqabzqcd', 'http://busca.test/abcd'),
	('Zqa zqb zqc zqd zqe zqf zqg zqh zqi zqj', 'http://busca.test/ten'),
	('Zqa zqb zqc zqd zqe zqf zqg zqh zqi', 'http://busca.test/nine');
SQL

# Opens the page as a new user
open() { page=$(curl -sf "$url"); }
# Posts the form of the page before: its hidden fields, unless given, and the given fields
post() {
	local args=() name
	for name in __EVENTTARGET __EVENTARGUMENT __VIEWSTATE __EVENTVALIDATION; do
		[[ " $* " == *" $name="* ]] && continue
		args+=(--data-urlencode "$name=$(grep -o "name=\"$name\" id=\"$name\" value=\"[^\"]*\"" <<< "$page" | sed 's/.*value="//; s/"$//')")
	done
	for name in "$@"; do args+=(--data-urlencode "$name"); done
	page=$(curl -sf "${args[@]}" "$url")
}
# Types the words, picks Match Any or Match All, and presses Search
search() { post "txtSearch=$1" "rbAnyAll=Match $2" btnSearch=Search; }
# The titles in the grid, joined by commas
titles() { grep -o '<td>Zq[^<]*</td>' <<< "$page" | sed 's/<[^>]*>//g' | paste -sd ,; }
check() {
	if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

t_open() { open; [[ $page == *'name="txtSearch"'* && $page != *dgResults* && $page != *lblNoResults* ]]; }
t_match_any() {
	open; search "zqred zqgreen" Any
	[[ $(titles) == "Zqgreen apples,Zqred and zqgreen pears,Zqred apples" && $page == *"Items: 1 to 3 of 3"* ]]
}
t_match_all() { open; search "zqred zqgreen" All; [[ $(titles) == "Zqred and zqgreen pears" ]]; }
t_paging() {
	open; search zqpage Any
	[[ $page == *"Items: 1 to 10 of 23"* ]] || return 1
	post "__EVENTTARGET=$(sed -n "s/.*__doPostBack(&#39;\(dgResults[^&]*\).*/\1/p" <<< "$page")" __EVENTARGUMENT=
	[[ $page == *"Items: 11 to 20 of 23"* && $(titles) == "Zqpage item 11,"*",Zqpage item 20" ]]
}
t_no_results() { open; search zqnothing Any; [[ $page == *"No results were found."* && $page != *dgResults* ]]; }
# "-" separates words; "'", "(", ")" and "^" are deleted
t_punctuation() {
	open; search "zqred-zqgreen" All; [[ $(titles) == "Zqred and zqgreen pears" ]] || return 1
	open; search "zq'ab(zq)c^d" Any; [[ $(titles) == "Zqabzqcd" ]]
}
# Ten keywords are all used; an eleventh is dropped
t_ten_keywords() { open; search "zqa zqb zqc zqd zqe zqf zqg zqh zqi zqj zqnone" All; [[ $(titles) == "Zqa zqb zqc zqd zqe zqf zqg zqh zqi zqj" ]]; }
t_blank_repeats() { open; search zqred Any; search "" Any; [[ $(titles) == "Zqred and zqgreen pears,Zqred apples" ]]; }

check "open the page: the form, no grid, no message" t_open
check "search with Match Any" t_match_any
check "search with Match All" t_match_all
check "page to the second page, the footer following" t_paging
check "a search that finds nothing shows the message" t_no_results
check "punctuation: characters that become spaces, characters that are deleted" t_punctuation
check "ten keywords used, an eleventh dropped" t_ten_keywords
check "a blank search box runs the previous search again" t_blank_repeats

psql -q -c "DELETE FROM dbo.WebLex WHERE URL LIKE 'http://busca.test/%'"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
