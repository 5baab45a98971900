var d = point_distance(0, 0, random(1), random(2));
var m = max(abs(-1), abs(2));
