function Point() constructor {
	px = 1;
	px = 2;
}
try {
	var half = 3 div 2 == 1.5;
} catch (e) {}
