function Point() constructor {
	px = 1;
	px = 2;
}
