#!/usr/bin/env python3
# Stand-in for the video site: a small HTTP server on 127.0.0.1 that the program reaches as
# its HTTP proxy. It answers a mylist's RSS and a video's thumb info from an XML data file
# (site.xml), read afresh on every request, for whatever host is asked.
# Usage: site.py PORT [DATAFILE]
import email.utils, html, http.server, random, re, sys, urllib.parse
import xml.etree.ElementTree as ET
from datetime import datetime, timezone
from xml.sax.saxutils import escape

DATA = sys.argv[2] if len(sys.argv) > 2 else __file__.rsplit("/", 1)[0] + "/site.xml"


def rfc822(iso):
    return email.utils.format_datetime(datetime.fromisoformat(iso))


def mylist_rss(videos, mylist):
    items = ""
    for entry in mylist.findall("entry"):
        v = videos[entry.get("video")]
        posted = datetime.fromisoformat(v.get("posted")).strftime("%Y年%m月%d日 %H：%M：%S")
        count = lambda name: "{:,}".format(int(v.get(name)))
        desc = ('<p class="nico-thumbnail"><img alt="%s" src="http://tn.smilevideo.jp/smile?i=%s" width="94" height="70" border="0"/></p>'
                '<p class="nico-description">%s</p><p class="nico-info"><small><strong class="nico-info-length">%s</strong>｜'
                '<strong class="nico-info-date">%s</strong> 投稿</small></p><p class="nico-numbers"><small>'
                '再生：<strong class="nico-numbers-view">%s</strong>  コメント：<strong class="nico-numbers-res">%s</strong>  '
                'マイリスト：<strong class="nico-numbers-mylist">%s</strong></small></p>') % (
                    html.escape(v.get("title")), v.get("id")[2:], html.escape(v.text or ""), v.get("length"), posted,
                    count("views"), count("comments"), count("mylists"))
        items += ("<item><title>%s</title><link>http://www.nicovideo.jp/watch/%s</link><pubDate>%s</pubDate>"
                  "<description><![CDATA[%s]]></description></item>") % (escape(v.get("title")), v.get("id"), rfc822(entry.get("added")), desc)
    return ('<rss version="2.0" xmlns:dc="http://purl.org/dc/elements/1.1/"><channel>'
            "<title>マイリスト %s‐ニコニコ動画</title><link>http://www.nicovideo.jp/mylist/%s</link>"
            "<description>%s</description><lastBuildDate>%s</lastBuildDate><dc:creator>%s</dc:creator>%s</channel></rss>") % (
                escape(mylist.get("title")), mylist.get("id"), escape(mylist.get("comment", "")),
                email.utils.format_datetime(datetime.now(timezone.utc)), escape(mylist.get("owner", "")), items)


def thumb_info(v):
    if v is None:
        return ('<nicovideo_thumb_response status="fail"><error><code>NOT_FOUND</code>'
                "<description>not found or invalid</description></error></nicovideo_thumb_response>")
    fields = [("video_id", v.get("id")), ("title", v.get("title")), ("description", v.text or ""),
              ("thumbnail_url", "http://tn.smilevideo.jp/smile?i=" + v.get("id")[2:]), ("first_retrieve", v.get("posted")),
              ("length", v.get("length")), ("view_counter", v.get("views")), ("comment_num", v.get("comments")),
              ("mylist_counter", v.get("mylists")), ("watch_url", "http://www.nicovideo.jp/watch/" + v.get("id"))]
    return '<nicovideo_thumb_response status="ok"><thumb>%s</thumb></nicovideo_thumb_response>' % "".join(
        "<%s>%s</%s>" % (k, escape(val), k) for k, val in fields)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        site = ET.parse(DATA).getroot()
        videos = {v.get("id"): v for v in site.findall("video")}
        path = urllib.parse.urlsplit(self.path).path
        status, body = 404, "<error>not found</error>"
        m = re.fullmatch(r"/mylist/(\d+)", path)
        if m:
            mylist = site.find("mylist[@id='%s']" % m.group(1))
            if mylist is not None:
                status, body = 200, mylist_rss(videos, mylist)
        elif path.startswith("/api/getthumbinfo/"):
            status, body = 200, thumb_info(videos.get(path.rsplit("/", 1)[1]))
        data = ('<?xml version="1.0" encoding="utf-8"?>\n' + body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if "nicosid=" not in self.headers.get("Cookie", ""):
            self.send_header("Set-Cookie", "nicosid=%016x; path=/; domain=.nicovideo.jp" % random.getrandbits(64))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
