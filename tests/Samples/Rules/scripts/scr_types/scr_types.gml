/// @param {Array} _list
function first(_list) {
	return _list;
}
/// @param {Real} _n
function half(_n = "x") {
	return _n / 2;
}
var k = 1 - "s";
var a = abs(function() {});
var b = abs(1, 2);
var f = first(5);
if (is_string(k) && half(b)) b -= 1;
function opt(_a, _b) {
	_b ??= 0;
	return _a;
}
opt(1);
