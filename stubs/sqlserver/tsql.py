"""Part of the SQL Server stand-in: turns the T-SQL forms the services write into SQLite.

TOP n / TOP (n) / TOP (100) PERCENT, ISNULL(a,b), GETDATE(), CONVERT(type, expr[, style]) with styles
100, 103 and 106, RIGHT, square-bracket names, and quoted date literals ('14-Dec-2026',
'14/12/2026 00:00:00') that SQL Server would convert. Dates are kept as ISO text.
"""
import datetime
import re
import sqlite3

MONTHS = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"]
DATE_FORMS = ["%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M:%S.%f", "%Y-%m-%d", "%d/%m/%Y %H:%M:%S", "%d/%m/%Y",
              "%d-%b-%Y"]
LITERAL = re.compile(r"'((?:[^']|'')*)'")
DATE_LITERAL = re.compile(r"^(\d{1,2}-[A-Za-z]{3}-\d{4}|\d{1,2}/\d{1,2}/\d{4}( \d{1,2}:\d{2}:\d{2})?)$")


def parse_date(value):
    if isinstance(value, (int, float)) or value is None:
        return None
    text = str(value).strip()
    for form in DATE_FORMS:
        try:
            return datetime.datetime.strptime(text, form)
        except ValueError:
            pass
    return None


def iso(moment):
    return moment.strftime("%Y-%m-%d %H:%M:%S")


def convert(kind, value, style=None):
    kind = kind.upper().replace(" ", "")
    if value is None:
        return None
    if kind == "DATE":
        moment = parse_date(value)
        if moment is None:
            raise ValueError("Conversion failed when converting date and/or time from character string.")
        return iso(moment.replace(hour=0, minute=0, second=0, microsecond=0))
    if kind.startswith(("VARCHAR", "CHAR")):
        moment = parse_date(value) if style is not None else None
        if moment is not None:
            if style == 103:
                text = moment.strftime("%d/%m/%Y")
            elif style == 106:
                text = "%02d %s %d" % (moment.day, MONTHS[moment.month - 1], moment.year)
            elif style == 100:
                hour = moment.hour % 12 or 12
                text = "%s %2d %d %2d:%02d%s" % (MONTHS[moment.month - 1], moment.day, moment.year, hour,
                                                 moment.minute, "AM" if moment.hour < 12 else "PM")
            else:
                text = iso(moment)
        else:
            text = str(value) if not isinstance(value, float) or not value.is_integer() else str(int(value))
        size = re.search(r"\((\d+)\)", kind)
        if size:
            text = text[:int(size.group(1))]
            if kind.startswith("CHAR"):
                text = text.ljust(int(size.group(1)))
        return text
    return value


def connect(path):
    db = sqlite3.connect(path, isolation_level=None, check_same_thread=False)
    db.create_function("tsql_convert", -1, lambda kind, value, style=None: convert(kind, value, style))
    db.create_function("tsql_getdate", 0, lambda: iso(datetime.datetime.now()))
    db.create_function("tsql_right", 2, lambda s, n: None if s is None else str(s)[-int(n):] if n > 0 else "")
    return db


def split(text):
    """Splits a batch on the semicolons that lie outside quotes."""
    parts, current, quoted = [], "", False
    for ch in text:
        if ch == "'":
            quoted = not quoted
        if ch == ";" and not quoted:
            parts.append(current)
            current = ""
        else:
            current += ch
    parts.append(current)
    return [p for p in parts if p.strip()]


def closing(sql, start):
    """Index of the end of the expression or query that starts at start: the first unmatched ')' or the end."""
    depth = 0
    for i in range(start, len(sql)):
        if sql[i] == "(":
            depth += 1
        elif sql[i] == ")":
            if depth == 0:
                return i
            depth -= 1
    return len(sql)


def translate_code(sql):
    """Translates the parts of a statement outside string literals (literals are placeholders here)."""
    sql = re.sub(r"\[([^\]]+)\]", r'"\1"', sql)
    sql = re.sub(r"\bTOP\s*\(\s*100\s*\)\s*PERCENT\b", "", sql, flags=re.I)
    sql = re.sub(r"\bISNULL\s*\(", "IFNULL(", sql, flags=re.I)
    sql = re.sub(r"\bGETDATE\s*\(\s*\)", "tsql_getdate()", sql, flags=re.I)
    sql = re.sub(r"\bRIGHT\s*\(", "tsql_right(", sql, flags=re.I)
    sql = re.sub(r"\bCONVERT\s*\(\s*([A-Za-z]+(?:\s*\(\s*\d+\s*\))?)\s*,", r"tsql_convert('\1',", sql, flags=re.I)
    while True:
        top = re.search(r"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(?\s*(\d+)\s*\)?", sql, flags=re.I)
        if not top:
            return sql
        end = closing(sql, top.end())
        sql = sql[:top.start()] + "SELECT" + (top.group(1) or "") + " " + sql[top.end():end] \
            + " LIMIT " + top.group(2) + sql[end:]


def translate(statement):
    literals = []

    def keep(match):
        text = match.group(1).replace("''", "'")
        if DATE_LITERAL.match(text.strip()):
            text = iso(parse_date(text))
        literals.append("'" + text.replace("'", "''") + "'")
        return "\x00%d\x00" % (len(literals) - 1)

    code = translate_code(LITERAL.sub(keep, statement))
    return re.sub("\x00(\\d+)\x00", lambda m: literals[int(m.group(1))], code)
