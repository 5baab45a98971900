x += speed_max;
if (target == undefined) target = noone;
// Feather restore GM2061
x -= 1;
