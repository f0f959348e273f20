<?xml version="1.0" encoding="utf-8"?>
<rss version="2.0">
<channel>
<title>MSN Soapbox</title>
<item>
<title>Cat &amp; &lt;b&gt;Dog&lt;/b&gt;</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000001-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/catdog.jpg title="catdog"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000001-0000-0000-0000-000000000000</link>
</item>
<item>
<title>Surfing Dog</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000002-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/surf.jpg title="surf"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000002-0000-0000-0000-000000000000</link>
</item>
<item>
<title>Parrot Sings</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000003-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/parrot.jpg title="parrot"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000003-0000-0000-0000-000000000000</link>
</item>
<item>
<title>Goat Yells</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000004-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/goat.jpg title="goat"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000004-0000-0000-0000-000000000000</link>
</item>
<item>
<title>Horse Dance &lt;3</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000005-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/horse.jpg title="horse"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000005-0000-0000-0000-000000000000</link>
</item>
<item>
<title>Owl Blinks</title>
<description>&lt;a href="http://soapbox.msn.com/video.aspx?vid=00000006-0000-0000-0000-000000000000"&gt;&lt;img src=http://images.soapbox.msn.com/owl.jpg title="owl"&gt;&lt;/a&gt;</description>
<link>http://soapbox.msn.com/video.aspx?vid=00000006-0000-0000-0000-000000000000</link>
</item>
</channel>
</rss>
