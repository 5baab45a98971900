x += speed_max;
if (target == undefined) target = noone;
