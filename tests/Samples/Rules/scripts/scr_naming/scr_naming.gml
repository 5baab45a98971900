#macro maxHp 10
var bad_name = 1;
var goodName = 2;
var HTTPServer = 3;
