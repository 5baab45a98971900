var k = self.
