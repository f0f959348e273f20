<?xml version="1.0" encoding="utf-8"?>
<rss version="2.0">
<channel>
<title>MSN Soapbox</title>
<item>
<title>Kitten Search Result</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000011-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/kitten.jpg title="kitten"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000011-0000-0000-0000-000000000000</link>
</item>
<item>
<title>Second Kitten</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000012-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/kitten2.jpg title="kitten2"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000012-0000-0000-0000-000000000000</link>
</item>
</channel>
</rss>
